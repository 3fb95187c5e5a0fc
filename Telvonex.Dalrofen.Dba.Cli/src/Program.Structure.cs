using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Infrastructure.Schema;
using Telvonex.Dalrofen.Dba.Infrastructure.Structure;
using Telvonex.Dalrofen.Dba.Schema;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli;

partial class Program
{
    // Stamp the reference revision's hands — the applied_from_revision column
    // and the per-database hash — without applying anything. This is the path
    // data comparison ("pull the target to the reference") needs
    // once that pull becomes selection-scoped rather than a blind second
    // update: the schema a database gets handed becomes a fact this tool can
    // attest to instead of a hope.
    //
    // It also self-heals, because the hash is KEYED BY DATABASE. A database
    // whose stamp predates that, carrying the single pre-scoping hash, is
    // re-stamped per database here.
    //
    // Returns (ok, summary). Refuses rather than guesses when the revision has
    // no per-database hash for a database.
    static async Task<(bool Success, string Summary)> StampRevisionAsync(
        DalrofenEnvironment env,
        DatabaseCluster cluster,
        ReferenceRevision revision,
        IReadOnlyList<string> databases,
        string user,
        string password)
    {
        // This names who stamped, as user@machine, under the "update" command label, so a stamp
        // from this path looks the same as one written by an update.
        var appliedBy = "dalrofen-dba update " + Environment.UserName + "@" + Environment.MachineName;

        var failed = new List<string>();
        foreach (var db in databases)
        {
            var hash = revision.HashFor(db);
            // A database with no per-database hash is reported and skipped rather than stamped
            // with a guessed hash. The other databases are still stamped, so a partial failure
            // leaves some stamped and the result false.
            if (hash is null) { failed.Add($"{db}: not in the reference"); continue; }
            // The cluster is indexed directly, so a name in the list that is not in the cluster
            // throws instead of being added to the failures.
            var target = TargetFor(env, db, cluster.Databases[db].FourGLPort, user, password);
            var (ok, err) = await SchemaVersionStamp.RecordAsync(target, revision.StampVersion, hash, appliedBy);
            if (!ok) failed.Add($"{db}: {err}");
        }

        // On success the summary lists every database requested. On failure it lists only the
        // failures, joined by "; ".
        return failed.Count == 0
            ? (true, $"{revision} stamped in {string.Join(", ", databases)}")
            : (false, string.Join("; ", failed));
    }

    static async Task<bool> WriteApplyFilesAsync(
        IServiceProvider services, DalrofenEnvironment env, string version,
        IReadOnlyCollection<string> selected,
        SchemaComparisonResult comparison,
        Dictionary<string, List<Telvonex.Dalrofen.Dba.Schema.TableDefinition>> reference)
    {
        var migrationsDir = Path.Combine(env.WorkRoot, "migrations");

        // Delete every selected database's existing apply.df BEFORE the
        // snapshots are read and before anything is regenerated. The generator only
        // writes a scope's apply.df when there is a difference, and a scope whose
        // hash already matches the reference is reported as not-needed and skipped —
        // so a reset that delivers no apply file would otherwise silently retain the
        // PREVIOUS revision's file. Deleting up front makes "no file" the truthful
        // answer; it also removes a second, subtler defect: the snapshots are read
        // back from the filesystem in a later step, and an un-deleted stale file
        // would have been snapshotted as though it were the live apply.df.
        //
        // The wipe is scoped to the selected databases — a selection of one never
        // touches another database's scope. Failure aborts the pass: proceeding
        // would stamp ancestry against a file that cannot be trusted.
        try
        {
            MigrationRefreshScope.DeleteSelectedApplyFiles(migrationsDir, selected.ToArray());
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]✗ Could not remove a selected stale apply.df: {ex.Message.EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine("[grey]Refusing to continue — a stale file would otherwise be loaded.[/]");
            return false;
        }

        // Snapshot the selected databases' CURRENT command files before
        // anything is regenerated or pulled. The generator leaves a scope's
        // existing apply.df untouched when the hash already matches the
        // reference — which is exactly what a data pull does — so those
        // snapshots are the only way a file-level undo can exist.
        var snapshots = (await services.GetRequiredService<SchemaLoader>().LoadRawTableDfAsync(version))
            .Where(kv => selected.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);

        // The generator gets the snapshots taken before generation. If it ran first, a rewritten
        // apply.df would be recorded as though it were the earlier state.
        await new MigrationGenerator().GenerateAsync(comparison, reference, env.WorkRoot, snapshots);

        // Record provenance for the scopes actually written, so a later compare/update
        // can distinguish the generated file from a database-first artefact. Only scopes
        // whose apply.df exists are recorded (a hash-matched scope writes no file — which
        // is exactly the stale-file case the wipe above guards against). dalrofen-dba owns
        // and writes apply.df; this write is in-process, never a network round-trip to the
        // target.
        var tracker = services.GetRequiredService<SchemaVersionTracker>();
        // Checksums are recorded only after generation finishes, and only for selected databases,
        // so provenance never names an unselected scope.
        foreach (var db in selected)
        {
            var applyPath = Path.Combine(migrationsDir, db, "apply.df");
            // Without a file, nothing is recorded. Because of the wipe above, a missing file
            // really means nothing was written this pass, not that an old file was left behind.
            if (!File.Exists(applyPath)) continue;
            // The checksum is taken from the file as it now sits on disk, so a later compare can
            // tell whether it was changed after generation.
            await tracker.RecordGeneratedAsync(db, version, ComputeChecksum(applyPath));
        }

        return true;
    }

    static async Task<int> RunStructureAsync(IServiceProvider services, string[] args)
    {
        // The action is the first argument that does not start with '-', wherever it sits; no
        // action, or an unknown one, falls through to the help text, which returns 0.
        var action = args.FirstOrDefault(a => !a.StartsWith('-'))?.ToLowerInvariant() ?? "help";
        // Only the first argument is dropped, so "rest" still holds the action when a flag comes
        // before it. StructureTargets then takes that word as its positional database name.
        var rest = args.Skip(1).ToArray();

        return action switch
        {
            "status" or "show" => await StructureStatusAsync(services, rest),
            "capture" or "snapshot" => await StructureCaptureAsync(services, rest),
            "repair" or "fix" => await StructureRepairAsync(services, rest),
            "relocate" or "move" => await StructureRelocateAsync(services, rest),
            "extend" or "grow" => await StructureExtendAsync(services, rest),
            _ => ShowStructureHelp(),
        };
    }

    static int ShowStructureHelp()
    {
        // Square brackets are doubled because Spectre.Console markup reads a single bracket as a
        // style tag; "[[options]]" prints as "[options]".
        AnsiConsole.MarkupLine("[bold]Usage: dalrofen-dba structure <status|capture|extend|repair|relocate> [[options]][/]");
        AnsiConsole.MarkupLine("  [cyan]status[/]    Show each database's extents; flag missing or off-path ones");
        AnsiConsole.MarkupLine("  [cyan]capture[/]   Snapshot the current .st files to <dbDataPath>\\structure");
        AnsiConsole.MarkupLine("  [cyan]extend[/]    Add an extent to a storage area, so the area can keep growing");
        AnsiConsole.MarkupLine("  [grey]            extend [[db]] [[--area <name>]] [[--size <blocks>|--variable]] [[--to <dir>]][/]");
        AnsiConsole.MarkupLine("  [grey]            [[--online]] [[--execute]]  — size defaults to the area's current extent size[/]");
        AnsiConsole.MarkupLine("  [cyan]repair[/]    Restore the snapshot .st + run prostrct repair  [[replaces profix.bat]]");
        AnsiConsole.MarkupLine("  [cyan]relocate[/]  Point a database at a new directory (rewrite .st + repair)");
        AnsiConsole.MarkupLine("  [grey]            relocate --to <dir> [[--from <dir>]] [[db|all]] [[--execute]][/]");
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[grey]An OpenEdge database stores ABSOLUTE extent paths, so moving one is not a file[/]");
        AnsiConsole.MarkupLine("[grey]copy — the .st must be rewritten and prostrct repair run, or it won't open.[/]");
        AnsiConsole.MarkupLine("[grey]There is no 'grow the database': it grows by gaining extents. An area whose[/]");
        AnsiConsole.MarkupLine("[grey]extents are all FIXED has a ceiling, and reaching it stops the database.[/]");
        AnsiConsole.MarkupLine("[yellow]repair and relocate require every broker to be stopped.[/]");
        AnsiConsole.MarkupLine("[yellow]extend does too, unless --online is passed.[/]");
        AnsiConsole.MarkupLine("[yellow]After extending, the .st changes — 'capture' the snapshot or a later 'repair'[/]");
        AnsiConsole.MarkupLine("[yellow]restores an .st that does not know about the new extent. (extend does this for[/]");
        AnsiConsole.MarkupLine("[yellow]you when the snapshot was current.)[/]");
        return 0;
    }

    /// <summary>
    /// Which databases a structure command targets: a comma list, one name, or
    /// everything.
    /// </summary>
    static string[] StructureTargets(string[] args, StructureService svc)
    {
        // A --db list wins over any positional name. Entries are trimmed, empty ones dropped and
        // lowered, so "Sales, ,HR" gives ["sales", "hr"].
        var db = CommandHelpers.ParseFlag(args, "--db", "-d");
        if (!string.IsNullOrWhiteSpace(db))
            return db.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                     .Select(d => d.ToLowerInvariant()).ToArray();
        // Only the first non-flag argument counts as a name. "all" is matched case-sensitively, so
        // "All" is taken as a database called "all".
        var positional = args.FirstOrDefault(a => !a.StartsWith('-'));
        if (!string.IsNullOrWhiteSpace(positional) && positional != "all")
            return new[] { positional.ToLowerInvariant() };
        // With no --db and no name, every database the service knows is targeted.
        return svc.Databases.ToArray();
    }

    static async Task<int> StructureStatusAsync(IServiceProvider services, string[] args)
    {
        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (env is null) return 1;

        var svc = services.GetRequiredService<StructureService>();

        AnsiConsole.Write(new Rule("[bold cyan]Database Structure[/]") { Style = Style.Parse("grey") });

        var table = new Table()
            .AddColumn("Database").AddColumn("Location").AddColumn("Extents").AddColumn("Size")
            .AddColumn("Snapshot").AddColumn("Status");

        var problems = 0;
        var offPath = new List<string>();
        var missing = new List<string>();

        foreach (var db in StructureTargets(args, svc))
        {
            var s = svc.Inspect(db);

            string status;
            if (!s.StExists) { status = "[red]no .st[/]"; problems++; }
            else if (s.MissingExtents.Count > 0) { status = $"[red]{s.MissingExtents.Count} missing[/]"; problems++; }
            else status = "[green]ok[/]";

            string snap = !s.HasSnapshot ? "[yellow]none[/]"
                        : s.SnapshotDiffers ? "[yellow]differs[/]"
                        : "[green]current[/]";

            // Where this database's data is — the same answer a backup gives, so the two cannot drift.
            var dataDir = svc.DataDirFor(db);
            // Trailing separators are trimmed from both sides and case is ignored, so "D:\data\"
            // and "d:\DATA" both show as the default.
            string location = string.Equals(dataDir.TrimEnd('\\', '/'), env.DbDataPath.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)
                ? "[grey](default)[/]"
                : dataDir.EscapeMarkup();

            table.AddRow(db, location, s.Extents.Count.ToString(),
                CommandHelpers.FormatBytes(s.TotalBytes), snap, status);

            // Off-path directories are collected once across all databases, compared without case,
            // so a directory shared by several databases is listed once.
            foreach (var d in s.OffPathDirectories)
                if (!offPath.Contains(d, StringComparer.OrdinalIgnoreCase)) offPath.Add(d);
            foreach (var m in s.MissingExtents) missing.Add($"{db}: {m}");
        }

        AnsiConsole.Write(table);
        AnsiConsole.MarkupLine($"[grey]Default data path:[/] [cyan]{env.DbDataPath.EscapeMarkup()}[/]");
        AnsiConsole.MarkupLine($"[grey]Snapshot         :[/] [cyan]{svc.SnapshotDir.EscapeMarkup()}[/]");

        // More than one directory in the cluster rules out every single-root assumption at once:
        // "back up <path>", "wipe <path>", "mirror one folder". Say so rather than letting a
        // backup quietly cover only the default and calling it everything.
        var dataDirs = CommandHelpers.ResolveCluster(services).DataDirectories(env.DbDataPath).ToList();
        // A single directory prints nothing extra. The list comes from the whole cluster, not just
        // the targets, so a run limited to one database can still show this warning.
        if (dataDirs.Count > 1)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine($"[cyan]This cluster spans {dataDirs.Count} directories:[/]");
            foreach (var d in dataDirs)
                AnsiConsole.MarkupLine($"   [cyan]{d.EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine("[grey]Anything that assumes a single data path — an old backup script, a file-level[/]");
            AnsiConsole.MarkupLine("[grey]job — only covers the first. dalrofen-dba resolves each database individually.[/]");
        }

        foreach (var m in missing)
            AnsiConsole.MarkupLine($"  [red]✗ extent not found — {m.EscapeMarkup()}[/]");

        if (offPath.Count > 0)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[yellow]⚠ Extents outside the configured data path:[/]");
            foreach (var d in offPath)
                AnsiConsole.MarkupLine($"   [yellow]{d.EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine("[grey]Backups resolve extents from the .st so these ARE included — but anything[/]");
            AnsiConsole.MarkupLine("[grey]that copies only the data path (an old script, a file-level job) would miss them.[/]");
        }

        // Only a missing .st or missing extents make the exit code 1. Off-path extents and a stale
        // or absent snapshot are shown as warnings and still return 0.
        return problems > 0 ? 1 : 0;
    }

    static async Task<int> StructureCaptureAsync(IServiceProvider services, string[] args)
    {
        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (env is null) return 1;

        var svc = services.GetRequiredService<StructureService>();
        var dryRun = CommandHelpers.IsDryRun(args);
        var targets = StructureTargets(args, svc);

        AnsiConsole.Write(new Rule(dryRun ? "[bold yellow]Structure Capture — Dry Run[/]"
                                          : "[bold cyan]Structure Capture[/]")
        { Style = Style.Parse(dryRun ? "yellow" : "grey") });

        if (dryRun)
        {
            CommandHelpers.ShowDryRunBanner("structure capture");
            foreach (var db in targets)
            {
                var s = svc.Inspect(db);
                // This must agree with Capture's rule for when it overwrites a snapshot; otherwise
                // the dry run would promise something the real run does not do.
                var state = !s.HasSnapshot ? "new" : s.SnapshotDiffers ? "would OVERWRITE (differs from live)" : "unchanged";
                var path = Path.Combine(svc.SnapshotDir, db + ".st");
                AnsiConsole.MarkupLine($"  {db} → [grey]{path.EscapeMarkup()}[/] ({state})");
            }
            AnsiConsole.MarkupLine("[grey]Add --execute to write the snapshot.[/]");
            return 0;
        }

        var results = svc.Capture(targets);
        foreach (var r in results)
            AnsiConsole.MarkupLine(r.Success
                ? $"  [green]✓[/] {r.DatabaseName} — {r.Detail.EscapeMarkup()}"
                : $"  [red]✗ {r.DatabaseName} — {r.Detail.EscapeMarkup()}[/]");

        var ok = results.Count(r => r.Success);
        AnsiConsole.MarkupLine($"[bold]{ok}/{results.Count} snapshot(s) written[/] to [cyan]{svc.SnapshotDir.EscapeMarkup()}[/]");
        // Any failed database gives exit code 1. With no targets, 0/0 counts as success.
        return ok == results.Count ? 0 : 1;
    }

    /// <summary>
    /// prostrct will not run while a broker holds the database. Check up front and
    /// say what to do, rather than letting it fail with an export collision.
    /// </summary>
    static async Task<bool> EnsureBrokersDownAsync(IServiceProvider services, string action)
    {
        // The ports are per-DATABASE, and a cluster has one broker per database. A single DbPort
        // is meaningless for a multi-database cluster — and for a fresh environment, where the
        // old fallback of env.DbPort (0) resolved to the first existing database.
        var open = (await services.GetRequiredService<OeProcessManager>().GetAllPortStatusAsync())
            .Where(p => p.IsOpen)
            .Select(p => $"{p.DatabaseName}:{p.Port}")
            .ToList();

        // Every port is checked, not just the targets, so one broker left running anywhere in the
        // cluster blocks the action.
        if (open.Count == 0) return true;

        AnsiConsole.MarkupLine($"[red]✗ {action} needs every broker stopped — still listening: {string.Join(", ", open).EscapeMarkup()}[/]");
        AnsiConsole.MarkupLine("[grey]Run 'dalrofen-dba stop --execute' first.[/]");
        return false;
    }

    static async Task<int> StructureRepairAsync(IServiceProvider services, string[] args)
    {
        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (env is null) return 1;

        var svc = services.GetRequiredService<StructureService>();
        var dryRun = CommandHelpers.IsDryRun(args);
        var targets = StructureTargets(args, svc);

        AnsiConsole.Write(new Rule(dryRun ? "[bold yellow]Structure Repair — Dry Run[/]"
                                          : "[bold cyan]Structure Repair[/]")
        { Style = Style.Parse(dryRun ? "yellow" : "grey") });

        // The backup gate runs only on a real repair, never on a dry run, and before the broker
        // check, so a Stop answer ends the command with 1 before anything is inspected or changed.
        if (!dryRun && await BackupGate.CheckAsync(services, "structure", "repair", targets.ToList(), args) == BackupGate.Outcome.Stop) return 1;

        if (dryRun)
        {
            CommandHelpers.ShowDryRunBanner("structure repair");
            foreach (var db in targets)
            {
                var s = svc.Inspect(db);
                AnsiConsole.MarkupLine($"  [cyan]{db}[/]");
                AnsiConsole.MarkupLine(s.HasSnapshot
                    ? $"     restore [grey]{Path.Combine(svc.SnapshotDir, db + ".st").EscapeMarkup()}[/] → [grey]{svc.StPath(db).EscapeMarkup()}[/]"
                    : "     [yellow]no snapshot — would repair against the live .st[/]");
                // This strips every ".st" in the path, not only the suffix, to get the name
                // prostrct is shown with; for example "D:\db\sales.st" gives "D:\db\sales".
                AnsiConsole.MarkupLine($"     prostrct repair [grey]{svc.StPath(db).Replace(".st", "").EscapeMarkup()}[/]");
            }
            AnsiConsole.MarkupLine("[grey]Add --execute to apply. Every broker must be stopped.[/]");
            return 0;
        }

        // The broker check comes after the dry-run branch, so a dry run can be previewed while
        // brokers are still up; only a run with --execute needs them all stopped.
        if (!await EnsureBrokersDownAsync(services, "structure repair")) return 1;

        var results = await svc.RepairAsync(targets);

        foreach (var r in results)
            AnsiConsole.MarkupLine(r.Success
                ? $"  [green]✓[/] {r.DatabaseName} — {r.Detail.EscapeMarkup()}"
                : $"  [red]✗ {r.DatabaseName} — {r.Detail.EscapeMarkup()}[/]");

        var ok = results.Count(r => r.Success);
        AnsiConsole.MarkupLine($"[bold]{ok}/{results.Count} database(s) repaired[/]");

        return ok == results.Count ? 0 : 1;
    }
}
