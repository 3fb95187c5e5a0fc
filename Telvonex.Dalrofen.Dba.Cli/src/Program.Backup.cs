/*
 * Implements the `backup` command family. RunBackupAsync reads the verb and hands config, schema,
 * cleanup/purge and verify to their own handlers, each getting the arguments minus the first. For
 * online and offline backups it first loads configuration, then picks the backup type and
 * retention policy and resolves the target databases and destination folder. A free-space check
 * runs before both the dry-run preview and the real run. The real run delegates to BackupService
 * and renders a per-database results table. RunSchemaBackupAsync follows the same dry-run/execute
 * split for schema extraction through SchemaExtractor, for one named database or all of them, and
 * returns 0 on success and 1 on failure.
 */
using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Backup;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli;

internal partial class Program
{
    /// <summary>
    /// Exit codes are 0 for success, for a dry run, or for a declined offline confirmation, and 1
    /// for any resolution, space or backup failure.
    /// </summary>
    private static async Task<int> RunBackupAsync(IServiceProvider services, string[] args)
    {
        var dryRun = CommandHelpers.IsDryRun(args);
        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        // The environment supplies BinPath, DbDataPath and BackupPath for every later step, so
        // nothing can proceed without it.
        if (env is null) return 1;

        var cluster = CommandHelpers.ResolveCluster(services);

        // ── Backup type: online | offline | config | schema | cleanup ───────
        var backupType = BackupCommandLine.Verb(args);
        if (!BackupCommandLine.IsKnownVerb(backupType))
        {
            AnsiConsole.MarkupLine($"[red]Unknown backup type '{backupType.EscapeMarkup()}'.[/]");
            AnsiConsole.MarkupLine($"  [cyan]dalrofen-dba backup [[{string.Join('|', BackupCommandLine.KnownVerbs)}]] [[--db x]] [[--execute]][/]");
            AnsiConsole.MarkupLine("[grey]A bare 'backup' uses the configured default type.[/]");
            return 1;
        }

        // These branches return before ConfigManager.LoadAsync, so they never load configuration
        // here; args.Skip(1) drops the first argument before handing the rest to the sub-handler.
        if (backupType == "config")
            return await RunConfigBackupAsync(services, args.Skip(1).ToArray());

        if (backupType == "schema")
            return await RunSchemaBackupAsync(services, args.Skip(1).ToArray());

        // "purge" is accepted as an alias and routed to the same cleanup handler.
        if (backupType is "cleanup" or "purge")
            return await RunBackupCleanupAsync(services, args.Skip(1).ToArray());

        if (backupType == "verify")
            return await RunBackupVerifyAsync(services, args.Skip(1).ToArray());

        var configManager = services.GetRequiredService<ConfigManager>();
        // Configuration must be loaded before Config is read for the default type and the
        // retention policy below.
        await configManager.LoadAsync();

        // ── Backup type: explicit verb wins; bare `backup` defers to configured default
        bool isOffline = backupType switch
        {
            "offline" => true,
            "online" => false,
            _ => string.Equals(
                     configManager.Config.Backup?.DefaultType,
                     "Offline",
                     StringComparison.OrdinalIgnoreCase)
        };

        // ── Resolve retention policy ──────────────────────────────────────────
        var policies = configManager.BuildRetentionPolicies();
        // The policy name falls back in three steps: the configured name, then "Default", then a
        // fresh RetentionPolicy carrying the requested name. For example, a configured "Weekly"
        // with no such policy resolves to the "Default" policy if it exists, and otherwise to a
        // new policy named "Weekly" with default settings.
        var policyName = configManager.Config.Backup?.DefaultRetentionPolicy;
        if (string.IsNullOrWhiteSpace(policyName))
            policyName = "Default";
        var activePolicy = policies.GetValueOrDefault(policyName)
                        ?? policies.GetValueOrDefault("Default")
                        ?? new RetentionPolicy { Name = policyName };
        // ─────────────────────────────────────────────────────────────────────

        var dbArg = CommandHelpers.ParseFlag(args, "--db", "-d");
        var output = CommandHelpers.ParseFlag(args, "--output", "-o");
        // Without --db, every database key in the cluster is backed up. With it, the value is
        // split on commas, trimmed and stripped of empty entries, so "sales, hr,," becomes
        // ["sales","hr"]; those names are not checked against the cluster here.
        string[] databases = string.IsNullOrWhiteSpace(dbArg)
            ? [.. cluster.Databases.Keys]
            : dbArg.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // The folder a backup actually lands in — explicit --output, else the
        // environment default.
        var backupDir = output ?? env.BackupPath;
        // Only the dry-run online preview uses this path; the real run goes through BackupService.
        var probkupExe = Path.Combine(env.BinPath, "probkup.exe");

        // ── Free-space preflight ──────────────────────────────────────────────
        var space = services.GetRequiredService<BackupService>().CheckSpace(databases, backupDir);
        // --force serves two purposes: it overrides this space check and also skips the offline
        // confirmation prompt further down.
        var forceSpace = args.Any(a => a is "--no-space-check" or "--force");

        // Summary table always shown — it's the at-a-glance space report.
        // Shown for dry runs and real execution alike.
        var spaceTable = new Table()
            .AddColumn("Space")
            .AddColumn("Value");
        // The figures come from CheckSpace against the resolved backupDir, so the report reflects
        // --output when it is given.
        spaceTable.AddRow("Databases", CommandHelpers.FormatBytes(space.RequiredBytes));
        spaceTable.AddRow("Needed (+10% headroom)", CommandHelpers.FormatBytes(space.RequiredWithHeadroom));
        spaceTable.AddRow("Free at destination", CommandHelpers.FormatBytes(space.FreeBytes));
        spaceTable.AddRow("Destination", space.Destination.EscapeMarkup());
        AnsiConsole.Write(spaceTable);

        // A shortfall lists the three largest databases by size as hints and stops with 1, unless
        // --force or --no-space-check was passed, in which case it warns and continues.
        if (!space.Fits)
        {
            AnsiConsole.MarkupLine(
                $"[red]✗ Not enough free space — short by {CommandHelpers.FormatBytes(space.ShortfallBytes)}.[/]");

            foreach (var (db, bytes) in space.PerDatabase.OrderByDescending(p => p.Value).Take(3))
                AnsiConsole.MarkupLine($"   [grey]{db}: {CommandHelpers.FormatBytes(bytes)}[/]");

            AnsiConsole.MarkupLine(
                "[grey]Free space, choose another --output, or run 'backup cleanup --execute' to[/]");
            AnsiConsole.MarkupLine(
                "[grey]prune per the retention policy. --force overrides this check.[/]");

            if (!forceSpace)
                return 1;

            AnsiConsole.MarkupLine("[yellow]⚠ --force given — proceeding despite the shortfall.[/]");
        }

        // ── Dry run ───────────────────────────────────────────────────────────
        if (dryRun)
        {
            // The dry run only prints commands; nothing is stopped, copied or started.
            AnsiConsole.Write(new Rule("[bold yellow]Backup — Dry Run[/]").RuleStyle("yellow"));
            CommandHelpers.ShowDryRunBanner($"backup {(isOffline ? "offline" : "online")}");
            AnsiConsole.MarkupLine("[bold yellow]Would execute:[/]");
            AnsiConsole.WriteLine();

            if (isOffline)
            {
                // The offline preview shows three phases in order (stop every database, copy,
                // restart), matching the fact that databases are unavailable for the whole copy.
                var dbshutExe = Path.Combine(env.BinPath, "_mprshut.exe");
                var dbsrvExe = Path.Combine(env.BinPath, "_mprosrv.exe");
                var brokerAddr = MachineInfo.BestAddress;

                AnsiConsole.MarkupLine("  [bold]Step 1: Stop databases[/]");
                foreach (var db in databases)
                {
                    var dbPath = Path.Combine(env.DbDataPath, db);
                    AnsiConsole.MarkupLine($"    [grey]{dbshutExe.EscapeMarkup()} -db {dbPath.EscapeMarkup()} -by[/]");
                }

                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine("  [bold]Step 2: Copy databases[/]");
                foreach (var db in databases)
                {
                    var dbPath = Path.Combine(env.DbDataPath, db);
                    var destPath = Path.Combine(backupDir, db);
                    AnsiConsole.MarkupLine($"    [grey]procopy {dbPath.EscapeMarkup()} → {destPath.EscapeMarkup()}[/]");
                }

                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine("  [bold]Step 3: Restart databases[/]");
                foreach (var db in databases)
                {
                    var dbPath = Path.Combine(env.DbDataPath, db);
                    // Restart arguments come from the cluster's broker settings, so a --db name
                    // missing from the cluster can only be shown with a bare -db command and a
                    // note.
                    var dbInstance = cluster.Databases.GetValueOrDefault(db);
                    if (dbInstance is not null)
                    {
                        var dbsrvArgs = BrokerArgsBuilder.BuildPrimaryArgs(dbInstance, dbPath, brokerAddr);
                        AnsiConsole.MarkupLine($"    [grey]{dbsrvExe.EscapeMarkup()} {dbsrvArgs.EscapeMarkup()}[/]");
                    }
                    else
                    {
                        AnsiConsole.MarkupLine($"    [grey]{dbsrvExe.EscapeMarkup()} -db {dbPath.EscapeMarkup()} (unknown database — no broker config)[/]");
                    }
                }
            }
            else
            {
                // Online backup: call probkup directly
                foreach (var db in databases)
                {
                    var dbPath = Path.Combine(env.DbDataPath, db);
                    // The timestamp is taken at preview time, so the real backup file name will
                    // differ.
                    var bkpPath = Path.Combine(backupDir, $"{db}_{DateTime.Now:yyyyMMdd_HHmmss}.bkp");
                    AnsiConsole.MarkupLine($"  [cyan]{db}[/]");
                    AnsiConsole.MarkupLine($"    [grey]{probkupExe.EscapeMarkup()} online {dbPath}.db \"{bkpPath.EscapeMarkup()}\"[/]");
                    AnsiConsole.WriteLine();
                }
            }

            // The count is of the resolved list, which is either the --db entries or all cluster
            // databases.
            AnsiConsole.MarkupLine($"[yellow]Would back up {databases.Length} databases to [bold]{backupDir.EscapeMarkup()}[/][/]");
            AnsiConsole.MarkupLine($"[grey]Add --execute to apply.[/]");
            return 0;
        }

        // ── Execute ────────────────────────────────────────────────────────────
        var backupSvc = services.GetRequiredService<BackupService>();
        BackupJob job;
        if (isOffline)
        {
            AnsiConsole.Write(new Rule("[bold cyan]Offline Backup[/]").RuleStyle("grey"));
            AnsiConsole.MarkupLine("[yellow]Databases will be stopped during offline backup.[/]");

            // The prompt defaults to "no", and declining returns 0 rather than 1. Any of --yes,
            // -y, --force, --quiet or -q skips the prompt, so scripted runs do not block.
            if (!args.Any(a => a == "--yes" || a == "-y" || a == "--force" || a == "--quiet" || a == "-q") &&
                !AnsiConsole.Confirm("Proceed with offline backup?", false))
                return 0;

            // The raw --output value, which may be null, is passed rather than backupDir; the
            // retention policy goes only to the online path.
            job = await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .StartAsync("Running offline backup...", async _ =>
                    await backupSvc.RunOfflineBackupAsync(databases, output));
        }
        else
        {
            AnsiConsole.Write(new Rule("[bold cyan]Online Backup[/]").RuleStyle("grey"));
            job = await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .StartAsync("Running online backup...", async _ =>
                    await backupSvc.RunOnlineBackupAsync(databases, output, activePolicy));
        }
        // ───────────────────────────────────────────────────────────────────────

        AnsiConsole.WriteLine();
        // A Verify column is added only for online runs whose policy requests verification,
        // because offline runs are not given the policy.
        var verifyActive = !isOffline && activePolicy.VerifyAfterBackup;

        var table = new Table()
            .Title("[bold]Backup Results[/]")
            .AddColumn("Database")
            .AddColumn("Status")
            .AddColumn("Size")
            .AddColumn("File");
        if (verifyActive) table.AddColumn("Verify");

        foreach (var dbr in job.DatabaseResults)
        {
            var status = dbr.Succeeded ? "[green]✓[/]" : $"[red]✗ {dbr.ErrorMessage?.EscapeMarkup()}[/]";
            var size = dbr.SizeBytes.HasValue ? CommandHelpers.FormatBytes(dbr.SizeBytes.Value) : "—";
            var file = dbr.BackupFilePath != null ? Path.GetFileName(dbr.BackupFilePath).EscapeMarkup() : "—";

            if (verifyActive)
            {
                // A null Verified is shown as a dash to set it apart from a verification that ran
                // and failed.
                var verifyStatus = dbr.Verified switch
                {
                    true => "[green]✓[/]",
                    false => "[red]✗[/]",
                    _ => "—"
                };
                table.AddRow(dbr.DatabaseName, status, size, file, verifyStatus);
            }
            else
            {
                table.AddRow(dbr.DatabaseName, status, size, file);
            }
        }

        AnsiConsole.Write(table);
        AnsiConsole.WriteLine();

        // A successful job with no SizeBytes is reported as zero. A failed job shows its own error
        // message when present, and otherwise a generic message.
        if (job.Succeeded)
            AnsiConsole.MarkupLine($"[green]✓ Backup complete — {CommandHelpers.FormatBytes(job.SizeBytes ?? 0)} total[/]");
        else if (!string.IsNullOrWhiteSpace(job.ErrorMessage))
            AnsiConsole.MarkupLine($"[red]✗ {job.ErrorMessage.EscapeMarkup()}[/]");
        else
            AnsiConsole.MarkupLine("[red]✗ Some backups failed.[/]");

        return job.Succeeded ? 0 : 1;
    }

    /// <summary>
    /// Credentials are required before the dry-run check, so even a preview fails with 1 when none
    /// can be obtained.
    /// </summary>
    private static async Task<int> RunSchemaBackupAsync(IServiceProvider services, string[] args)
    {
        var dryRun = CommandHelpers.IsDryRun(args);
        var output = CommandHelpers.ParseFlag(args, "--output", "-o");
        // --split is accepted as an alias for --per-table.
        var perTable = args.Any(a => a is "--per-table" or "--split");

        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (env is null) return 1;

        var credentials = await CommandHelpers.RequireCredentialsAsync(services, null, "schema backup", true);
        if (credentials is null)
            return 1;

        var cluster = CommandHelpers.ResolveCluster(services);

        // Optional database name — without it we extract every configured database.
        var positional = args
            .Where(a => !a.StartsWith('-'))
            .ToList();
        // The --output value appears as a non-dash token, so it is removed (case-insensitively) to
        // keep a path from being taken as a database name. For example, in "schema -o out sales",
        // the token "out" is dropped and "sales" is looked up.
        var candidateTokens = positional
            .Where(a => !string.Equals(a, output, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Only the first token that names a configured database is used; any other positional
        // tokens are ignored.
        var dbName = candidateTokens.FirstOrDefault(a => cluster.Databases.ContainsKey(a));

        // If tokens remain but none match, the first one is reported as unknown rather than
        // falling back to all databases.
        if (dbName == null && candidateTokens.Count > 0)
        {
            AnsiConsole.MarkupLine($"[red]✗ Unknown database: {candidateTokens[0].EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine($"[grey]Configured: {string.Join(", ", cluster.StartupOrder().Select(d => d.Name)).EscapeMarkup()}. Omit the name to back up every configured database.[/]");
            return 1;
        }

        var schemaExtractor = services.GetRequiredService<SchemaExtractor>();
        // By default the output goes to a "schema" subfolder of the environment backup path, with
        // one subfolder per database under it.
        var backupDir = output
            ?? Path.Combine(env.BackupPath, "schema");

        if (dryRun)
        {
            AnsiConsole.Write(new Rule("[bold yellow]Schema Backup — Dry Run[/]").RuleStyle("yellow"));
            CommandHelpers.ShowDryRunBanner($"backup schema{(dbName != null ? " " + dbName : "")}");
            // With no name given, the preview covers every cluster database key, which is the same
            // scope ExtractAllAsync is called for below.
            var targetNames = dbName != null ? new[] { dbName } : [.. cluster.Databases.Keys];
            AnsiConsole.MarkupLine($"[bold yellow]Would extract live schema from:[/]");
            foreach (var name in targetNames)
            {
                var outDir = Path.Combine(backupDir, name);
                AnsiConsole.MarkupLine($"  [cyan]{name}[/] → [grey]{outDir}\\[/]");
            }
            AnsiConsole.WriteLine();

            AnsiConsole.MarkupLine($"  Method: [grey]sqldump via SQL broker → metaschema fallback → .df fallback[/]");
            AnsiConsole.MarkupLine($"  Output: [grey]{backupDir.EscapeMarkup()}/{{database}}/{{table}}.sql[/]");
            AnsiConsole.MarkupLine($"  [grey]Add --per-table to split .df into one file per table[/]");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine($"[grey]Add --execute to extract live schema.[/]");
            return 0;
        }

        AnsiConsole.Write(new Rule("[bold cyan]Schema Backup[/]").RuleStyle("grey"));

        SchemaExtractResult extractResult;
        if (dbName != null)
        {
            // Single database
            var result = await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .StartAsync($"Extracting schema from {dbName}...", async _ =>
                    await schemaExtractor.ExtractDatabaseAsync(dbName, backupDir, perTable: perTable));
            // The single result is wrapped in a SchemaExtractResult so the summary and the exit
            // code below treat both paths the same way.
            extractResult = new SchemaExtractResult { OutputRoot = backupDir, Databases = [result], Success = result.Success };
            if (result.Success)
                AnsiConsole.MarkupLine($"[green]✓ {dbName}: {result.Tables.Count} tables ({result.Method})[/]");
            else
                AnsiConsole.MarkupLine($"[red]✗ {dbName}: {result.Error?.EscapeMarkup()}[/]");
        }
        else
        {
            // All databases
            extractResult = await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .StartAsync("Extracting schema from all databases...", async _ =>
                    await schemaExtractor.ExtractAllAsync(backupDir, perTable: perTable));
            foreach (var r in extractResult.Databases)
            {
                if (r.Success)
                    AnsiConsole.MarkupLine($"  [green]✓[/] {r.DatabaseName}: {r.Tables.Count} tables ({r.Method})");
                else
                    AnsiConsole.MarkupLine($"  [red]✗[/] {r.DatabaseName}: {r.Error?.EscapeMarkup()}");
            }
        }

        AnsiConsole.WriteLine();
        // On partial failure the message mentions the .df fallback, but the exit code is still 1.
        AnsiConsole.MarkupLine(extractResult.Success
            ? $"[green]✓ Schema extracted: {extractResult.TotalTables} tables across {extractResult.Databases.Count(d => d.Success)} databases[/]"
            : $"[yellow]⚠ Some databases could not be extracted live. .df files used as fallback.[/]");
        AnsiConsole.MarkupLine($"   [grey]Output: {backupDir.EscapeMarkup()}[/]");

        return extractResult.Success ? 0 : 1;
    }
}
