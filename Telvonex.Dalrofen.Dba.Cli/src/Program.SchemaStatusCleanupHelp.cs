/*
 * Implements several command handlers of the DBA command line: schema version status, backup
 * retention cleanup, configuration display, the top-level and setup help pages, and maintenance
 * subcommand dispatch. The async handlers take the service provider and the raw argument array,
 * resolve what they need from the provider, write to the console through Spectre markup, and
 * return a process exit code. Schema status builds each row from two independent sources: the
 * version tracker's record and the stamp read live from the database, which is compared against
 * this build's reference revision. Backup cleanup must load the configuration before it builds
 * retention policies, then analyses the backup directory and either lists or deletes the
 * candidates.
 */
using System.Collections.Generic;
using System.Linq;
using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure;
using Telvonex.Dalrofen.Dba.Infrastructure.Backup;
using Telvonex.Dalrofen.Dba.Infrastructure.Firewall;
using Telvonex.Dalrofen.Dba.Infrastructure.Licensing;
using Telvonex.Dalrofen.Dba.Infrastructure.Odbc;
using Telvonex.Dalrofen.Dba.Infrastructure.Schema;
using Telvonex.Dalrofen.Dba.Schema;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli;

partial class Program
{
    /// <summary>
    /// Writes one table row per cluster database and then a summary; it returns 0 whenever the
    /// environment resolves, even when stamps are unreadable or migrations are pending.
    /// </summary>
    static async Task<int> SchemaStatusAsync(IServiceProvider services, string[] args)
{
    var env = await CommandHelpers.ResolveEnvironmentAsync(services);
    // With no resolved environment there is no host to point stamp reads at, so the command exits
    // with 1 before drawing anything.
    if (env is null) return 1;

    var tracker = services.GetRequiredService<SchemaVersionTracker>();

    AnsiConsole.Write(new Rule("[bold cyan]Schema Version Status[/]").RuleStyle("grey"));

    var statusTable = new Table()
        .AddColumn("Database")
        .AddColumn("Generated")
        .AddColumn("Applied Version")
        .AddColumn("Applied At")
        .AddColumn("Checksum")
        .AddColumn("In database");

    var cluster = CommandHelpers.ResolveCluster(services);

    // Credentials are resolved once, before the loop, and the same user and password are reused
    // for every database's stamp read.
    var (stampUser, stampPassword) = await services.GetRequiredService<CredentialResolver>().ResolveAsync();

    // The reference revision is fetched once; each database's stamp entries are judged against
    // this same revision inside the loop.
    var revision = await ReferenceRevision.CurrentAsync("v6-multicurrency");
    AnsiConsole.MarkupLine(
        $"[grey]This build carries the reference at [cyan]{revision.ToString().EscapeMarkup()}[/].[/]");

    var pending = 0;
    foreach (var db in cluster.StartupOrder())
    {
        var dbName = db.Name;
        // The stamp is read from each database in cluster startup order and told against this
        // build's revision; a stamp that cannot be read says why instead.
        var read = await SchemaVersionStamp.ReadAsync(
            TargetFor(env, dbName, db.FourGLPort, stampUser, stampPassword));
        // This column comes from the live stamp, not from the tracker. It is escaped because
        // status or error text containing square brackets would otherwise be parsed by Spectre as
        // markup.
        var inDb = (read.Error is null
            ? revision.StatusOf(dbName, read.Entries).Text
            : "stamp unreadable: " + read.Error).EscapeMarkup();
        var entry = await tracker.GetVersionAsync(dbName);

        // A database the tracker has never recorded still gets a row, with dashes in the four
        // tracker columns and the live stamp status in the last one. It is not counted as pending.
        if (entry is null)
        {
            statusTable.AddRow(dbName, "[grey]—[/]", "[grey]—[/]", "[grey]—[/]", "[grey]—[/]", inDb);
            continue;
        }

        var generated = string.IsNullOrEmpty(entry.GeneratedVersion) ? "[grey]—[/]" : entry.GeneratedVersion;
        var applied = string.IsNullOrEmpty(entry.Version) ? "[yellow]not applied[/]" : "[green]" + entry.Version + "[/]";
        // Only the first 8 characters are shown. For example, a 64-character hex digest displays
        // as its first 8 characters, while a shorter value, including an empty one, is kept whole
        // and becomes a dash in the row below.
        var checksum = entry.Checksum.Length > 8 ? entry.Checksum[..8] : entry.Checksum;

        // Only entries flagged as pending raise the counter. Their generated cell is wrapped in
        // yellow with a suffix, so "v6" is shown as "v6 (pending)".
        if (entry.IsPending)
        {
            pending++;
            generated = "[yellow]" + generated + " (pending)[/]";
        }

        statusTable.AddRow(
            dbName,
            generated,
            applied,
            string.IsNullOrEmpty(entry.AppliedAt) ? "[grey]—[/]" : entry.AppliedAt,
            string.IsNullOrEmpty(checksum) ? "[grey]—[/]" : checksum,
            inDb);
    }

    AnsiConsole.Write(statusTable);

    // The summary reads the tracker's full state rather than the rows above, so it counts every
    // recorded entry that has a non-empty Version.
    var state = await tracker.GetAllAsync();
    var appliedCount = state.AppliedVersions.Count(kv => !string.IsNullOrEmpty(kv.Value.Version));
    // For example, with three recorded entries of which two have a version, and four cluster
    // databases, the summary prints "2/4". With no entries at all it prints the migrate hint
    // instead.
    if (state.AppliedVersions.Count > 0)
        AnsiConsole.MarkupLine($"[grey]{appliedCount}/{cluster.Databases.Count} databases have an applied schema version.[/]");
    else
        AnsiConsole.MarkupLine("[grey]No schema versions recorded. Run 'dalrofen-dba schema migrate v6-multicurrency' to generate.[/]");

    // The pending warning is advisory only; the exit code stays 0.
    if (pending > 0)
        AnsiConsole.MarkupLine($"[yellow]⚠ {pending} database(s) have a generated migration that has not been applied — run 'schema apply --execute'.[/]");

    return 0;
}
    
    /// <summary>
    /// Streams the file through SHA-256 rather than reading it whole, and returns the 32-byte hash
    /// as 64 lowercase hex characters. File.OpenRead throws when the file is missing, so there is
    /// no empty-string result.
    /// </summary>
    static string ComputeChecksum(string filePath)
{
    using var sha = System.Security.Cryptography.SHA256.Create();
    using var stream = System.IO.File.OpenRead(filePath);
    var hash = sha.ComputeHash(stream);
    return Convert.ToHexStringLower(hash);
}
    
    /// <summary>
    /// Parses the flags first, then resolves the environment, loads the configuration, picks a
    /// retention policy, and either previews or deletes the backups that policy rejects.
    /// </summary>
    static async Task<int> RunBackupCleanupAsync(IServiceProvider services, string[] args)
{
    var dryRun = CommandHelpers.IsDryRun(args);
    var outputDir = CommandHelpers.ParseFlag(args, "--output", "-o");
    var dbNames = CommandHelpers.ParseFlag(args, "--db", "-d");

    var env = await CommandHelpers.ResolveEnvironmentAsync(services);
    if (env is null) return 1;

    // Load config to get retention policies
    var configManager = services.GetRequiredService<ConfigManager>();
    // LoadAsync must run before BuildRetentionPolicies and before Config is read, because both
    // depend on the loaded configuration.
    await configManager.LoadAsync();

    // Resolve the active (or default) retention policy
    var policies = configManager.BuildRetentionPolicies();
    var policyName = configManager.Config.Backup?.DefaultRetentionPolicy;
    if (string.IsNullOrWhiteSpace(policyName))
        policyName = "Default";

    // The fallback runs in three steps: the configured policy name, then "Default", then a new
    // RetentionPolicy carrying the configured name and the type's default settings. For example,
    // if the configuration names "Weekly" but only "Default" is defined, "Default" is used.
    var policy = policies.GetValueOrDefault(policyName)
              ?? policies.GetValueOrDefault("Default")
              ?? new RetentionPolicy { Name = policyName };

    // ActivatorUtilities passes the chosen policy as an explicit constructor argument and takes
    // the service's other dependencies from the container.
    var cleanup = ActivatorUtilities.CreateInstance<RetentionCleanupService>(services, policy);
    // An --output directory replaces the environment's backup path for both the analysis and the
    // deletion.
    var backupDir = outputDir ?? env.BackupPath;
    // A null list means no filter. Empty and blank pieces are dropped and the rest are trimmed, so
    // "a, ,b" becomes ["a","b"].
    var databases = string.IsNullOrWhiteSpace(dbNames)
        ? null
        : dbNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    // Cleanup is about directory sprawl: every database in the cluster, not the ones that have happened to be
    // backed up this process (the registry-only default). Databases passed with --db are honoured verbatim.
    var known = CommandHelpers.ResolveCluster(services).Databases.Keys.ToArray();
    // Analyze returns the deletion candidates, the kept set and a summary line; the summary is
    // printed in both modes.
    var (toDelete, toKeep, presentation) = cleanup.Analyze(backupDir, databases, known);

    // A backup is a file, or a directory holding a .db plus its extents — Analyze decides which.
    string Label(BackupCandidate c) => c.IsDirectory
        ? Path.GetFileName(c.Path.TrimEnd(Path.DirectorySeparatorChar)) + " (cold copy)"
        : Path.GetFileName(c.Path);

    // Dry run prints the policy's daily, weekly and monthly counts, the directory and the
    // candidate list, and deletes nothing.
    if (dryRun)
    {
        AnsiConsole.Write(new Rule("[bold yellow]Backup Cleanup — Dry Run[/]").RuleStyle("yellow"));
        CommandHelpers.ShowDryRunBanner("backup cleanup");
        AnsiConsole.MarkupLine($"[grey]Policy: keep {policy.KeepDaily} daily, {policy.KeepWeekly} weekly, {policy.KeepMonthly} monthly[/]");
        AnsiConsole.MarkupLine($"[grey]Directory: {backupDir.EscapeMarkup()}[/]");
        AnsiConsole.MarkupLine($"[grey]{presentation}[/]");
        AnsiConsole.WriteLine();

        if (toDelete.Count > 0)
        {
            AnsiConsole.MarkupLine("[bold yellow]Would delete:[/]");
            // At most 20 candidates are listed. For example, 27 candidates show 20 lines and then
            // "... and 7 more".
            foreach (var c in toDelete.Take(20))
                AnsiConsole.MarkupLine($"  [red]✗[/] {Label(c).EscapeMarkup()}");
            if (toDelete.Count > 20)
                AnsiConsole.MarkupLine($"  [grey]... and {toDelete.Count - 20} more[/]");
        }
        else
        {
            AnsiConsole.MarkupLine("[green]✓ No backups to clean up — all within retention policy.[/]");
        }

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[grey]Add --execute to delete old backups.[/]");
    }
    else
    {
        AnsiConsole.Write(new Rule("[bold cyan]Backup Cleanup[/]").RuleStyle("grey"));
        AnsiConsole.MarkupLine(presentation);

        // When nothing qualifies, the command returns before DeleteAsync is called.
        if (toDelete.Count == 0)
        {
            AnsiConsole.MarkupLine("[green]✓ No backups to clean up.[/]");
            return 0;
        }

        // The message reports the count and the bytes that DeleteAsync returns, not
        // toDelete.Count.
        var (deletedCount, bytesFreed) = await cleanup.DeleteAsync(toDelete);
        AnsiConsole.MarkupLine($"[green]✓ Deleted {deletedCount} old backups ({Cli.Commands.CommandHelpers.FormatBytes(bytesFreed)} freed)[/]");
    }
    return 0;
}
    /// <summary>
    /// Serializes the whole loaded configuration as indented camelCase JSON, so a property such as
    /// DefaultRetentionPolicy appears as defaultRetentionPolicy. The JSON goes through WriteLine,
    /// not MarkupLine, so any square brackets in the values are printed literally.
    /// </summary>
    static void WriteConfigShow(DalrofenMasterConfig config)
{
    AnsiConsole.Write(new Rule("[bold cyan]Current Configuration[/]").RuleStyle("grey"));
    AnsiConsole.WriteLine(System.Text.Json.JsonSerializer.Serialize(
        config,
        new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
        }));
}
    
    /// <summary>
    /// The first argument, lowercased, selects the subcommand; no arguments means "show", and
    /// "VIEW" is treated as "view". The configuration is loaded before the switch, even for an
    /// unknown subcommand, which returns 1.
    /// </summary>
    static async Task<int> RunConfigAsync(IServiceProvider services, string[] args)
{
    var subCommand = args.FirstOrDefault()?.ToLowerInvariant() ?? "show";
    var configManager = services.GetRequiredService<ConfigManager>();
    await configManager.LoadAsync();

    switch (subCommand)
    {
        case "show":
        case "view":
            WriteConfigShow(configManager.Config);
            return 0;
        default:
            AnsiConsole.MarkupLine($"[red]Unknown config subcommand: {subCommand}[/]");
            AnsiConsole.MarkupLine("Available: [cyan]show[/]");
            return 1;
    }
}

    /// <summary>
    /// Prints static text only and returns 0. Rows with an empty description act as grey group
    /// headings in the two-column table.
    /// </summary>
    static int ShowHelp()
{
    AnsiConsole.Write(
        new Rule("[bold cyan]Dalrofen DBA[/] — OpenEdge 10.2B Administration")
            .RuleStyle("grey"));
    AnsiConsole.WriteLine();
    AnsiConsole.MarkupLine("[bold]Commands:[/]");
    AnsiConsole.WriteLine();

    var table = new Table()
        .AddColumn("Command")
        .AddColumn("Description");

    table.AddRow("[grey]── Environment ──[/]", "");
    table.AddRow("[cyan]discover[/]", "Auto-detect OpenEdge & Dalrofen environment ([cyan]discover databases[/] scans folders and adds found databases; [cyan]discover scripts[/] checks a legacy start script against the tool)");
    table.AddRow("[cyan]dashboard[/]", "System overview: brokers, areas, backups, AI (charts; --live for VST metrics)");
    table.AddRow("[cyan]setup[/]", "generate/validate config, firewall, ports, ODBC, shortcuts, keygen");
    table.AddRow("[cyan]config[/]", "View current configuration (config show)");
    table.AddRow("[cyan]profile[/]", "Dev profiles (list/add/remove/activate)");
    table.AddRow("[cyan]creds[/]", "DB credential: set/status/clear (DPAPI) + rotate (change DB pw)");
    table.AddRow("[cyan]users[/]", "DB accounts (_User): list/add/grant-dba/revoke-dba/remove — ODBC clients need a SQL DBA");

    table.AddRow("[grey]── Brokers ──[/]", "");
    table.AddRow("[cyan]start[/]", "Start database brokers (4GL + SQL)");
    table.AddRow("[cyan]stop[/]", "Stop database brokers gracefully");
    table.AddRow("[cyan]restart[/]", "Stop then start databases");
    table.AddRow("[cyan]status[/]", "Check broker port health");
    table.AddRow("[cyan]logs[/]", "Tail broker .lg log file");
    // The doubled brackets are Spectre's escape, so the text prints as a literal "[--json]" and is
    // not read as a style tag.
    table.AddRow("[cyan]health[/]", "Live database metrics from the VSTs (users, buffer hit, locks, areas) [[--json]]");
    table.AddRow("[cyan]doctor[/]", "Read-only site diagnostics: 'doctor receipting' proves lump-sum allocation and VAT are set up");

    table.AddRow("[grey]── Maintenance window ──[/]", "");
    table.AddRow("[cyan]maintenance start[/]", "Back up, stop services and every database, take a leased window (--services, --reason, --max-duration)");
    table.AddRow("[cyan]maintenance end[/]", "Start the databases and the services the window stopped, verify, clear the window");
    table.AddRow("[cyan]maintenance renew[/]", "Extend the lease while long work continues (expiry is the stale signal)");
    table.AddRow("[cyan]maintenance status[/]", "Window marker, holder state and service state (read-only)");
    table.AddRow("[cyan]maintenance abort[/]", "Close the window deliberately leaving the databases down (recorded, loud)");
    table.AddRow("[cyan]maintenance watchdog[/]", "[grey]scheduled: reports an expired window; never restarts anything[/]");

    table.AddRow("[grey]── Data safety ──[/]", "");
    table.AddRow("[cyan]backup[/]", "Database backup (online/offline)");
    table.AddRow("[cyan]backup config[/]", "Config files backup → ZIP");
    table.AddRow("[cyan]backup schema[/]", "Live schema extraction via 4GL metaschema");
    table.AddRow("[cyan]backup verify[/]", "Prove a backup can actually be restored (prorest -vf)");
    table.AddRow("[cyan]backup cleanup[/]", "Delete backups past the retention policy");
    table.AddRow("[cyan]restore[/]", "Restore one database from a backup");
    table.AddRow("[cyan]restore --all[/]", "Restore every database from one backup folder (--from <dir>)");
    table.AddRow("[cyan]ai[/]", "After-imaging for point-in-time recovery (status/enable/switch/archive)");
    table.AddRow("[cyan]structure[/]", "Storage areas & extents (status/capture/extend/repair/relocate)");

    table.AddRow("[grey]── Schema ──[/]", "");
    table.AddRow("[cyan]schema update[/]", "Bring the databases up to the reference: preview, then --execute backs up, updates offline, re-checks");
    table.AddRow("[cyan]schema[/]", "Schema versioning (compare/status; expert: migrate/apply/absorb/record/init)");

    table.AddRow("[grey]── Other ──[/]", "");
    table.AddRow("[cyan]schedule[/]", "Windows Task Scheduler (install/list/remove)");
    table.AddRow("[cyan]support[/]", "Collect logs + status into one zip to send Telvonex (no passwords)");
    table.AddRow("[cyan]completion[/]", "Emit a shell completion script");
    table.AddRow("[cyan]version[/]", "Print tool version");

    AnsiConsole.Write(table);
    AnsiConsole.WriteLine();
    AnsiConsole.MarkupLine("[grey]Add [cyan]--help[/] to any command or subcommand (e.g. [cyan]schema update --help[/], or [cyan]help backup verify[/]) for its options. Help never runs the command.[/]");
    AnsiConsole.MarkupLine("[grey]Run a command with no subcommand (e.g. [cyan]setup[/], [cyan]schema[/], [cyan]ai[/]) to see its own options.[/]");
    AnsiConsole.MarkupLine("[grey]Run [cyan]dalrofen-dba[/] with no arguments for the guided menu.[/]");
    AnsiConsole.WriteLine();
    AnsiConsole.MarkupLine("[bold]Safety:[/]");
    AnsiConsole.MarkupLine("  [yellow]All mutating commands run in dry-run mode by default.[/]");
    AnsiConsole.MarkupLine("  Add [cyan bold]--execute[/] or [cyan bold]-x[/] to actually apply changes.");
    AnsiConsole.MarkupLine("  [grey]Two deliberate exceptions write immediately: [cyan]creds set/clear[/] and [cyan]profile[/] (local-only, low blast radius).[/]");
    // The doubled backslashes in this C# literal print as single path separators.
    AnsiConsole.MarkupLine("  [grey]Every run is logged to %ProgramData%\\Telvonex Solutions\\Dalrofen\\dba\\logs (30 days, newest 200).[/]");
    AnsiConsole.MarkupLine("  [grey]--log-file <path|dir> puts it somewhere else; --no-log turns it off. Failures also reach the Windows event log.[/]");
    AnsiConsole.MarkupLine("  [grey]Commands that overwrite or restructure check for a backup < 24h old first; [cyan]--skip-backup-check[/] bypasses it.[/]");
    return 0;
}
    
    /// <summary>
    /// Prints static usage text for setup and returns 0. The doubled brackets in "[[options]]" are
    /// Spectre escapes that print as a literal "[options]".
    /// </summary>
    static int ShowSetupHelp()
{
    AnsiConsole.MarkupLine("[bold]Usage: dalrofen-dba setup <subcommand> [[options]][/]");
    AnsiConsole.WriteLine();
    AnsiConsole.MarkupLine("[bold]Subcommands:[/]");
    AnsiConsole.MarkupLine("  [cyan]generate[/]  Generate all config files from master config");
    AnsiConsole.MarkupLine("  [cyan]wizard[/]    Guided first-time setup: sizing → generate → credential → shortcuts → ports → firewall → keygen (interactive)");
    AnsiConsole.MarkupLine("  [cyan]validate[/]  Validate current configuration");
    AnsiConsole.MarkupLine("  [cyan]firewall[/]  Manage Windows Firewall rules (add/remove/list)");
    AnsiConsole.MarkupLine("  [cyan]ports[/]     Reserve broker ports from WinNAT (status/reserve/release)");
    AnsiConsole.MarkupLine("  [cyan]odbc[/]      Manage ODBC DSNs (create/test/remove)");
    AnsiConsole.MarkupLine("  [cyan]config[/]    Show current configuration");
    AnsiConsole.MarkupLine("  [cyan]shortcuts[/] Generate desktop shortcuts (app launchers + DBA start/stop/backup)");
    AnsiConsole.MarkupLine("  [grey]           --only app|dba to emit one set; --output to choose a directory[/]");
    AnsiConsole.MarkupLine("  [grey]           run 'setup generate' first — the shortcuts point at its .ini/.pf[/]");
    AnsiConsole.MarkupLine("  [cyan]keygen[/]    Generate license validation key.p/r");
    AnsiConsole.WriteLine();
    AnsiConsole.MarkupLine("[bold]Options (for generate):[/]");
    AnsiConsole.MarkupLine("  [cyan]--output, -o[/]        Output directory (default: current directory)");
    AnsiConsole.MarkupLine("  [cyan]--with-credentials[/]  Embed the DB password in .pf (dev only; default is credential-less — clients auth via key.r)");
    AnsiConsole.MarkupLine("  [cyan]--users, -u N[/]       Licensed concurrent users driving -n/-Mn/-Mpb/-Ma (default 30, capped at 65)");
    AnsiConsole.MarkupLine("  [cyan]--primary-type T[/]    Primary broker -ServerType: BOTH, 4GL or SQL (default 4GL)");
    AnsiConsole.MarkupLine("  [cyan]--secondary on|off[/]  Secondary SQL broker for integrations (default on; --no-secondary also works)");
    AnsiConsole.MarkupLine("  [cyan]--secondary-reserve N[/]  Connections reserved for the secondary broker (default 5; a new host starts at 15)");
    AnsiConsole.MarkupLine("  [cyan]--secondary-mpb N[/]   Secondary broker -Mpb (default 5; a new host starts at 5). Keep reserve >= -Mpb x -Ma,");
    AnsiConsole.MarkupLine("                        then restart the brokers; -Mn grows to cover both brokers");
    AnsiConsole.MarkupLine("  [cyan]--secondary-ma N[/]    Secondary broker -Ma (a new host starts at 3; an existing one keeps 1 unless set — the Dalrofen gRPC bridge needs 3)");
    AnsiConsole.MarkupLine("  [cyan]--save[/]              Remember broker flags in the site overlay (needs --execute)");
    AnsiConsole.WriteLine();
    AnsiConsole.MarkupLine("[yellow]Mutating setup commands preview by default — add [cyan]--execute[/] to apply.[/]");
    return 0;
}

    /// <summary>
    /// A help flag anywhere in the arguments wins before any subcommand is looked for, and it shows
    /// the usage text.
    /// </summary>
    private static async Task<int> RunMaintenanceAsync(IServiceProvider services, string[] args)
    {
        if (args.Any(a => a is "--help" or "-h"))
            return MaintenanceUsage();

        // The sub-command is the first word that is one; every other token belongs to it.
        var subCommand = args.FirstOrDefault(a => MaintenanceSubcommands.Contains(a.ToLowerInvariant()));
        if (subCommand is null)
            return MaintenanceUsage();

        var sub = subCommand.ToLowerInvariant();
        // The comparison is by reference, not by text, so only the chosen element is dropped;
        // every other token passes through to the handler as an argument.
        var remaining = args.Where(a => !ReferenceEquals(a, subCommand)).ToArray();

        // Aliases map onto the same handler. Any other word accepted by MaintenanceSubcommands
        // falls to the status handler, which receives no arguments, and watchdog runs
        // synchronously.
        return sub switch
        {
            "start" or "begin" => await MaintenanceStartAsync(services, remaining),
            "end" or "finish" => await MaintenanceEndAsync(services, remaining),
            "abort" or "cancel" => await MaintenanceAbortAsync(services, remaining),
            "renew" => await MaintenanceRenewAsync(services, remaining),
            "watchdog" => MaintenanceWatchdog(),
            _ => await MaintenanceStatusAsync(services),
        };
    }

    /// <summary>
    /// Returns 1 even when reached through --help. Lines that contain literal square brackets use
    /// WriteLine so Spectre does not parse them; only the lines with grey styling use MarkupLine.
    /// </summary>
    private static int MaintenanceUsage()
    {
        AnsiConsole.MarkupLine("[yellow]Usage:[/]");
        AnsiConsole.WriteLine("  dalrofen-dba maintenance start [--services a,b] [--reason <text>] [--max-duration <minutes>] [--skip-backup] [--execute]");
        AnsiConsole.WriteLine("  dalrofen-dba maintenance end [--execute]");
        AnsiConsole.WriteLine("  dalrofen-dba maintenance renew [--max-duration <minutes>] [--execute]");
        AnsiConsole.WriteLine("  dalrofen-dba maintenance status");
        AnsiConsole.WriteLine("  dalrofen-dba maintenance abort [--execute]");
        AnsiConsole.MarkupLine("  dalrofen-dba maintenance watchdog [grey](scheduled: reports an expired window; exits non-zero)[/]");
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[grey]The lease is expiry-based: work that runs longer than --max-duration must 'maintenance renew'.[/]");
        return 1;
    }

}
