/*
 * Implements the schema subcommands for absorbing donor .df files into a reference tree, rewriting
 * that tree's manifest, recording a database's schema version, and regenerating apply.df from the
 * live schema. Absorb and manifest both go through ResolveWritableSchemasDirectory to find the
 * tree, and a non-dry absorb ends by refreshing the manifest through SchemaManifestWriter. Absorb
 * plans every donor before writing anything, so any conflict or refused statement stops all
 * writes. Record writes the host-side record first and then stamps the database. Each command
 * returns 0 on success and 1 on failure, and RefreshMigrationAsync returns false when its caller
 * should not go on to apply.
 */
using System.Text;
using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Infrastructure.Schema;
using Telvonex.Dalrofen.Dba.Schema;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli;

internal partial class Program
{
    /// <summary>
    /// Runs in three phases: parse the arguments and collect donor files, plan every donor against
    /// its reference directory and report the results, then write only if no plan is blocking and
    /// this is not a dry run.
    /// </summary>
    private static async Task<int> SchemaAbsorbAsync(
        IServiceProvider services, string[] args)
    {
        var dryRun = CommandHelpers.IsDryRun(args);
        var version = CommandHelpers.ParseFlag(args, "--version", "-v")
            ?? "v6-multicurrency";
        // These flag values are excluded when the positional source is picked, so a value such as
        // "rec" in "--db rec" is not taken as the source. The version is always in the set because
        // it falls back to the default.
        var flagValues = new[]
        {
            CommandHelpers.ParseFlag(args, "--target", "-t"),
            CommandHelpers.ParseFlag(args, "--db", "-d"), version
        }.Where(v => v != null).ToHashSet();

        var source = args.FirstOrDefault(a => !a.StartsWith('-')
            && !flagValues.Contains(a) && a != "--execute" && a != "-x");
        if (string.IsNullOrWhiteSpace(source))
        {
            AnsiConsole.MarkupLine(
                "[red]Usage: dalrofen-dba schema absorb <file.df|directory> [[--db a,b]] [[--target <PS-Dalrofen-V2 checkout>]] [[--execute]][/]");
            AnsiConsole.MarkupLine(
                "[grey]A directory is read as <database>.df per database, e.g. rec.df → the rec reference.[/]");
            return 1;
        }

        // On null the locator error has already been printed.
        var target = ResolveWritableSchemasDirectory(args, version);
        if (target == null) return 1;

        var filter = CommandHelpers.ParseFlag(args, "--db", "-d");
        // A null set means no filter. Names are lowercased to match the lowercased donor names, so
        // "--db Rec, gl" gives {"rec", "gl"}.
        var wanted = string.IsNullOrWhiteSpace(filter) ? null
            : SplitList(filter).Select(d => d.ToLowerInvariant()).ToHashSet();

        // Each entry: database name → donor file.
        var donors = new List<(string Database, string Path)>();
        if (Directory.Exists(source))
        {
            // Only the top-level directory is searched, and the database name is the lowercased
            // file name, so "Rec.df" maps to "rec".
            foreach (var file in Directory.GetFiles(source, "*.df"))
                donors.Add((Path.GetFileNameWithoutExtension(file).ToLowerInvariant(), file));
        }
        else if (File.Exists(source))
        {
            donors.Add((Path.GetFileNameWithoutExtension(source).ToLowerInvariant(), source));
        }
        else
        {
            AnsiConsole.MarkupLine($"[red]✗ Not found: {source.EscapeMarkup()}[/]");
            return 1;
        }

        // The --db filter applies both to a directory source and to a single file.
        if (wanted != null) donors = donors.Where(d => wanted.Contains(d.Database)).ToList();
        if (donors.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]No donor .df files matched.[/]");
            return 1;
        }

        AnsiConsole.Write(new Rule(
                dryRun ? "[bold yellow]Schema Absorb — Dry Run[/]" : "[bold cyan]Schema Absorb[/]")
            .RuleStyle(dryRun ? "yellow" : "grey"));
        if (dryRun) CommandHelpers.ShowDryRunBanner("schema absorb " + source);

        var absorber = new SchemaAbsorber();
        var plans = new List<(SchemaAbsorber.Plan Plan, string Source, string ReferenceDir)>();
        // Donors are sorted by name so the table and messages come out in a stable order. A donor
        // with no reference directory is skipped and gets no plan.
        foreach (var (database, path) in donors.OrderBy(d => d.Database))
        {
            var refDir = Path.Combine(target, version, "databases", database);
            if (!Directory.Exists(refDir))
            {
                AnsiConsole.MarkupLine(
                    $"[yellow]⚠ {database}: no reference database directory — skipped.[/]");
                continue;
            }
            // The donor text is kept with its plan and passed unchanged to Apply, so the file that
            // gets written matches the text that was planned.
            var donorSource = await File.ReadAllTextAsync(path, Encoding.Latin1);
            plans.Add((absorber.PlanAbsorption(database, donorSource, refDir), donorSource, refDir));
        }

        var table = new Table();
        table.AddColumn("Database").AddColumn("New tables").AddColumn("New fields")
            .AddColumn("New indexes").AddColumn("Widenings").AddColumn("Conflicts")
            .AddColumn("Refused");
        foreach (var (plan, _, _) in plans)
            table.AddRow(plan.Database, plan.NewTables.ToString(),
                plan.NewFields.ToString(), plan.NewIndexes.ToString(),
                plan.Widenings.ToString(),
                plan.Conflicts.Count > 0 ? $"[yellow]{plan.Conflicts.Count}[/]" : "0",
                plan.RefusedStatements.Count > 0 ? $"[grey]{plan.RefusedStatements.Count}[/]" : "0");
        AnsiConsole.Write(table);

        // The table shows only counts. These lines list each conflict and refused statement so the
        // user can resolve them.
        foreach (var (plan, _, _) in plans)
        {
            foreach (var conflict in plan.Conflicts)
                AnsiConsole.MarkupLine(
                    $"  [yellow]conflict[/] {plan.Database}.{conflict.Table}.{conflict.Field}: reference is {conflict.ReferenceType}, donor is {conflict.DonorType} — not absorbed");
            foreach (var refusal in plan.RefusedStatements)
                AnsiConsole.MarkupLine($"  [grey]refused[/] {plan.Database}: {refusal.EscapeMarkup()}");
        }

        // Nothing to add is not a failure — but conflicts are.
        var blocking = plans.Where(p => p.Plan.HasBlockingFindings).ToList();
        // One blocking database stops the whole run, so the reference is never left partly
        // absorbed.
        if (blocking.Count > 0)
        {
            AnsiConsole.MarkupLine(
                "[red]Absorption is blocked. Resolve every conflict and refused statement before changing the shared reference.[/]");
            AnsiConsole.MarkupLine("[grey]No reference files were written.[/]");
            return 1;
        }

        // All() is also true when every donor was skipped and plans is empty. That case reports
        // nothing to absorb and exits with 0.
        if (plans.All(p => p.Plan.IsEmpty))
        {
            AnsiConsole.MarkupLine("[green]✓ The reference already covers every donor — nothing to absorb.[/]");
            return 0;
        }

        // A dry run stops here, after the full report and before any write.
        if (dryRun)
        {
            AnsiConsole.MarkupLine("[grey]Add --execute to write these into the reference, then review the git diff.[/]");
            return 0;
        }

        // Empty plans are skipped. The manifest is refreshed once after every database has been
        // applied.
        foreach (var (plan, donorSource, refDir) in plans)
        {
            if (plan.IsEmpty) continue;
            absorber.Apply(plan, donorSource, refDir);
            AnsiConsole.MarkupLine($"  [green]✓ {plan.Database} — reference updated[/]");
        }
        var versionRoot = Path.Combine(target, version);
        // The displayed message depends on whether the revision moved; a refresh that leaves the
        // revision unchanged shows as unchanged.
        var manifestResult = await SchemaManifestWriter.RefreshAsync(versionRoot, DateTime.Today);
        AnsiConsole.MarkupLine(manifestResult.Manifest.Revision != manifestResult.PreviousRevision
            ? $"  [green]✓ manifest.json — revision {manifestResult.PreviousRevision} → {manifestResult.Manifest.Revision}[/]"
            : "  [grey]manifest.json — unchanged[/]");
        AnsiConsole.MarkupLine("[bold]Reference updated. Review the git diff before committing.[/]");
        return 0;
    }

    /// <summary>
    /// Resolve the writable schema tree — or report why there is none.
    /// </summary>
    private static string? ResolveWritableSchemasDirectory(string[] args, string version)
    {
        // A null target is passed through when --target is absent, leaving the choice of location
        // to the locator. When no directory is found, Error is expected to be set.
        var outcome = SchemaTreeLocator.ResolveWritable(
            CommandHelpers.ParseFlag(args, "--target", "-t"), version);
        if (outcome.SchemasDirectory == null)
            AnsiConsole.MarkupLine($"[red]✗ {outcome.Error!.EscapeMarkup()}[/]");
        return outcome.SchemasDirectory;
    }

    /// <summary>
    /// Rewrite <c>manifest.json</c> from the tree on disk.
    /// </summary>
    private static async Task<int> SchemaManifestAsync(string[] args)
    {
        var dryRun = CommandHelpers.IsDryRun(args);
        var version = CommandHelpers.ParseFlag(args, "--version", "-v")
            ?? "v6-multicurrency";
        var target = ResolveWritableSchemasDirectory(args, version);
        if (target == null) return 1;

        var versionDir = Path.Combine(target, version);
        // A dry run computes only and writes nothing.
        var result = dryRun
            ? await SchemaManifestWriter.ComputeAsync(versionDir, DateTime.Today)
            : await SchemaManifestWriter.RefreshAsync(versionDir, DateTime.Today);

        // An unchanged result exits with 0 in both dry and real runs.
        if (!result.Changed)
        {
            AnsiConsole.MarkupLine(
                $"[green]✓ manifest.json matches the tree (revision {result.Manifest.Revision}).[/]");
            return 0;
        }

        // The manifest can change while its revision stays the same, which this message reports as
        // a change in counts only.
        var what = result.Manifest.Revision != result.PreviousRevision
            ? $"revision {result.PreviousRevision} → {result.Manifest.Revision}"
            : $"counts only, revision stays {result.Manifest.Revision}";
        AnsiConsole.MarkupLine(dryRun
            ? $"[yellow]Would rewrite {Path.Combine(versionDir, "manifest.json").EscapeMarkup()} — {what}. Add --execute to write it.[/]"
            : $"[green]✓ manifest.json rewritten — {what}. Review the git diff before committing.[/]");
        return 0;
    }

    /// <summary>
    /// Record that a database is on a schema version, on this host and in the database itself.
    /// </summary>
    private static async Task<int> SchemaRecordAsync(IServiceProvider services, string[] args)
    {
        // A null environment means resolution has already failed, so the command exits with 1.
        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (env == null) return 1;
        var dryRun = CommandHelpers.IsDryRun(args);

        // The database is the first argument not starting with '-', lowercased so it matches the
        // lowercased cluster and migration names.
        var dbName = args.FirstOrDefault(a => !a.StartsWith('-'))?.ToLowerInvariant();
        // Without --version, the version is the first non-dash argument after index 0, so "rec
        // v6-multicurrency" gives version "v6-multicurrency".
        var version = CommandHelpers.ParseFlag(args, "--version", "-v")
            ?? args.Skip(1).FirstOrDefault(a => !a.StartsWith('-') && a != "--execute" && a != "-x");
        if (string.IsNullOrWhiteSpace(dbName) || string.IsNullOrWhiteSpace(version))
        {
            AnsiConsole.MarkupLine("[red]Usage: dalrofen-dba schema record <database> --version <version>[/]");
            AnsiConsole.MarkupLine("  e.g. dalrofen-dba schema record rec --version v6-multicurrency");
            return 1;
        }

        var tracker = services.GetRequiredService<SchemaVersionTracker>();
        var applyDf = Path.Combine(env.WorkRoot, "migrations", dbName, "apply.df");
        // The checksum comes from the database's apply.df when that file exists. Otherwise the
        // literal "manual" is recorded.
        var checksum = File.Exists(applyDf) ? ComputeChecksum(applyDf) : "manual";

        if (dryRun)
        {
            AnsiConsole.Write(new Rule("[bold yellow]Schema Record — Dry Run[/]").RuleStyle("yellow"));
            CommandHelpers.ShowDryRunBanner("schema record " + dbName + " --version " + version);
            // Up to 8 characters of the checksum are shown, so "manual" (6 characters) is shown
            // whole.
            AnsiConsole.MarkupLine($"[yellow]Would record version '{version}' for [cyan]{dbName}[/] on this host and stamp it in the database (checksum: {checksum[..Math.Min(8, checksum.Length)]}…).[/]");
            AnsiConsole.MarkupLine("[grey]Add --execute to record.[/]");
            return 0;
        }
        // The host record is written before the cluster lookup, so the failure paths below return
        // 1 with the host record already in place.
        await tracker.RecordAsync(dbName, version, checksum);
        AnsiConsole.MarkupLine($"[green]✓ Recorded version '{version}' for [cyan]{dbName}[/] on this host (checksum: {checksum[..Math.Min(8, checksum.Length)]}…)[/]");

        // And in the database itself.
        if (!CommandHelpers.ResolveCluster(services).Databases.TryGetValue(dbName, out var inst))
        {
            // This returns 1 even though the host-side record succeeded.
            AnsiConsole.MarkupLine($"[yellow]⚠ {dbName} is not a database on this site — not stamped in the database.[/]");
            return 1;
        }
        // Credentials are requested only now, after the host record, because only the database
        // stamp needs them.
        var credentials = await CommandHelpers.RequireCredentialsAsync(
            services, null, "stamping the version in the database");
        if (credentials == null) return 1;
        // The stamp connects on the instance's FourGLPort and is tagged with the local user and
        // machine, for example "dalrofen-dba record user@host".
        var stamped = await SchemaVersionStamp.RecordAsync(
            TargetFor(env, dbName, inst.FourGLPort, credentials.Value.User, credentials.Value.Password),
            version, checksum,
            $"dalrofen-dba record {Environment.UserName}@{Environment.MachineName}");
        AnsiConsole.MarkupLine(stamped.ok
            ? $"[green]✓ Stamped '{version}' in the {dbName} database.[/]"
            : $"[red]✗ Not stamped in the database: {stamped.detail.EscapeMarkup()}[/]");
        return stamped.ok ? 0 : 1;
    }

    /// <summary>
    /// Blank and whitespace-only entries are dropped and each entry is trimmed, so "a, ,b " becomes
    /// ["a", "b"].
    /// </summary>
    private static string[] SplitList(string value) => value.Split(
        ',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Compares the selected databases in the reference against the live schema and regenerates
    /// their apply.df files. It returns false when the caller should not apply, and true for a
    /// preview or a successful regeneration.
    /// </summary>
    private static async Task<bool> RefreshMigrationAsync(
        IServiceProvider services, DalrofenEnvironment env, string[] args,
        string version,
        IReadOnlyCollection<string> selectedDatabases, bool execute)
    {
        AnsiConsole.MarkupLine("[grey]Refreshing migration against live schema before applying...[/]");
        var referenceSchemas = await services.GetRequiredService<SchemaLoader>().LoadAsync(version);
        // The live loader is driven by the same arguments, so --live is added when it is missing.
        var liveArgs = args.Contains("--live") ? args : [.. args, "--live"];
        var liveSchemas = await LoadLiveSchemaAsync(services, env, liveArgs);

        // Duplicates that differ only in case are removed, so "REC,rec" is compared once.
        var selected = selectedDatabases.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var missingLive = MigrationRefreshScope.MissingSelectedDatabases(selected, liveSchemas.Keys);
        var missingReference = MigrationRefreshScope.MissingSelectedDatabases(selected, referenceSchemas.Keys);
        // If any selected database is missing on either side, nothing is written. A partial
        // refresh could replace some apply.df files and leave others stale.
        if (missingLive.Count > 0 || missingReference.Count > 0)
        {
            if (missingLive.Count > 0)
                AnsiConsole.MarkupLine(
                    $"[red]✗ Could not read the live schema for: {string.Join(", ", missingLive).EscapeMarkup()}.[/]");
            if (missingReference.Count > 0)
                AnsiConsole.MarkupLine(
                    $"[red]✗ The reference has no database named: {string.Join(", ", missingReference).EscapeMarkup()}.[/]");
            AnsiConsole.MarkupLine("[red]Refusing to replace any selected apply.df from a partial refresh.[/]");
            AnsiConsole.MarkupLine("[grey]Drop --refresh to apply the existing file as-is.[/]");
            return false;
        }

        // Both sides are narrowed to the selection so that the comparison and the writes cover
        // only the selected databases.
        referenceSchemas = referenceSchemas
            .Where(kv => selected.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        liveSchemas = liveSchemas
            .Where(kv => selected.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        var comparison = new SchemaComparer().Compare(referenceSchemas, liveSchemas);

        // A preview lists the databases whose diff is non-empty and returns true without writing.
        if (!execute)
        {
            var changed = comparison.DiffsByDatabase.Where(kv => kv.Value.Count > 0).Select(kv => kv.Key).ToArray();
            AnsiConsole.MarkupLine(changed.Length > 0
                ? $"[yellow]Refresh would regenerate apply.df for: {string.Join(", ", changed).EscapeMarkup()}[/]"
                : "[grey]Refresh would change nothing — live schema already matches the reference.[/]");
            AnsiConsole.MarkupLine("[grey]Add --execute to regenerate before applying.[/]");
            return true;
        }

        if (!await WriteApplyFilesAsync(services, env, version, selected, comparison, referenceSchemas))
            return false;

        var migrationsDir = Path.Combine(env.WorkRoot, "migrations");
        // After writing, this counts the selected databases that have an apply.df on disk. A count
        // of zero is reported as nothing left to apply.
        var refreshed = selected.Count(db => File.Exists(Path.Combine(migrationsDir, db, "apply.df")));
        AnsiConsole.MarkupLine(refreshed > 0
            ? $"[green]✓ Regenerated apply.df for {refreshed} database(s) from the current live schema.[/]"
            : "[green]✓ Live schema already matches the reference — nothing left to apply.[/]");
        return true;
    }
}
