/*
 * Restores every configured database, or a chosen subset, from a directory of online `.bkp` files.
 * RestorePlanner builds a plan, and the code refuses sets that are incomplete or whose backups
 * were taken too far apart, unless the operator overrides. RunRestoreAllAsync parses flags and
 * validates names and the directory, then shows the plan through ShowPlan and FormatSpread. It
 * passes through dry-run, typed-confirmation, HostConfirmed and BackupGate gates before restoring
 * items one at a time, stopping at the first failure. SchemaUpdateAsync wraps
 * SchemaUpdateCoreAsync in a request handshake: it writes a Running outcome, runs the core,
 * derives the final state from the exit code and the shared _updateSummary field, then clears the
 * request.
 */
using System.Runtime.Versioning;
using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli;

internal partial class Program
{
    /// <summary>
    /// Returns 0 after a full restore, a dry run, or a cancel at the typed prompt, and 1 after any
    /// refusal, validation error or failed restore.
    /// </summary>
    private static async Task<int> RunRestoreAllAsync(IServiceProvider services, string[] args)
    {
        // The dry-run flag is read here but acted on only after every plan check, so a dry run
        // still reports a missing database or a too-wide spread and exits 1.
        var dryRun = CommandHelpers.IsDryRun(args);

        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (env is null) return 1;
        var cluster = CommandHelpers.ResolveCluster(services);
        var backupSvc = services.GetRequiredService<Infrastructure.Backup.BackupService>();

        // The source directory is picked by precedence: --from wins, then --dir, then the
        // environment's BackupPath. Passing both `--dir a --from b` uses `b`.
        var fromDir = CommandHelpers.ParseFlag(args, "--from")
                   ?? CommandHelpers.ParseFlag(args, "--dir")
                   ?? env.BackupPath;
        var subset = CommandHelpers.ParseFlag(args, "--db", "-d");
        var allowMissing = args.Any(a => a == "--allow-missing");
        var allowMixed = args.Any(a => a == "--allow-mixed");
        // This default applies unless --max-spread parses below. The spread check later compares
        // with a strict `>`, so a set exactly at the limit passes.
        var maxSpread = DefaultMaxSpread;
        var spreadArg = CommandHelpers.ParseFlag(args, "--max-spread");
        if (spreadArg is not null)
        {
            // Fractional hours are accepted, so "1.5" becomes 90 minutes. Zero is accepted and
            // then refuses any set whose backups were not taken at the same instant. Negative
            // values and non-numbers exit 1 before anything is shown.
            if (!double.TryParse(spreadArg, out var hours) || hours < 0)
            {
                AnsiConsole.MarkupLine($"[red]--max-spread expects hours (e.g. --max-spread 6), got '{spreadArg.EscapeMarkup()}'.[/]");
                return 1;
            }

            maxSpread = TimeSpan.FromHours(hours);
        }

        AnsiConsole.Write(new Rule("[bold red]Restore All Databases[/]").RuleStyle("red"));

        if (!Directory.Exists(fromDir))
        {
            AnsiConsole.MarkupLine($"[red]Backup directory not found: {fromDir.EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine("[grey]Pass --from <dir>, or set backupPath in the site config.[/]");
            return 1;
        }

        // With no --db, every configured database is targeted in startup order. Otherwise the list
        // is split on commas, trimmed and stripped of empties, so "a, ,b" gives ["a","b"].
        var targets = string.IsNullOrWhiteSpace(subset)
            ? [.. cluster.StartupOrder().Select(d => d.Name)]
            : subset.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Name the unknown ones rather than silently dropping them.
        var unknown = targets.Where(d => !cluster.Databases.ContainsKey(d)).ToList();
        if (unknown.Count > 0)
        {
            AnsiConsole.MarkupLine($"[red]Unknown database(s): {string.Join(", ", unknown).EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine($"[grey]Configured: {string.Join(", ", cluster.Databases.Keys).EscapeMarkup()}[/]");
            return 1;
        }

        // Only `.bkp` files directly in the directory are considered, so an offline backup, which
        // is a directory, never becomes a candidate. The name, size and last-write time are handed
        // to the planner.
        var candidates = new DirectoryInfo(fromDir).GetFiles("*.bkp")
            .Select(f => (f.Name, f.FullName, f.Length, f.LastWriteTimeUtc));
        // The plan's Items list sets the restore order, and both the dry-run listing and the real
        // loop walk it unchanged.
        var plan = RestorePlanner.Plan(candidates, targets);

        if (plan.Items.Count == 0)
        {
            AnsiConsole.MarkupLine($"[yellow]No usable backups found in {fromDir.EscapeMarkup()}.[/]");
            AnsiConsole.MarkupLine("[grey]An online backup writes {db}_yyyyMMdd_HHmmss.bkp. An offline backup is a[/]");
            AnsiConsole.MarkupLine("[grey]directory of extents — restore those one at a time with 'restore <db> --file <dir>'.[/]");
            return 1;
        }

        // The table is shown before the completeness and spread refusals, so the operator sees
        // which databases lack a backup and how old each file is.
        ShowPlan(plan, fromDir, cluster.Databases.Count);

        // A partial set is refused by default. Restoring some databases
        // from one run and leaving the rest on an older one leaves a
        // cluster that is internally broken the moment one of restored set
        // references an unrestored one — and --allow-missing exists for just
        // this, an operator who has decided that is what they want.
        if (!plan.IsComplete && !allowMissing)
        {
            AnsiConsole.MarkupLine($"[red]✗ No backup in this location for: {string.Join(", ", plan.Missing).EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine("[grey]Restoring the rest would leave the cluster part-new and part-old — those databases[/]");
            AnsiConsole.MarkupLine("[grey]reference each other. Point --from at a complete set, or pass --allow-missing to[/]");
            AnsiConsole.MarkupLine("[grey]restore only the databases listed above and leave the others as they are.[/]");
            return 1;
        }

        // This runs only once the set is complete, or --allow-missing was given, so a set that
        // fails both checks reports only the missing databases first.
        if (plan.Spread > maxSpread && !allowMixed)
        {
            AnsiConsole.MarkupLine($"[red]✗ These backups were taken {FormatSpread(plan.Spread).EscapeMarkup()} apart (limit {FormatSpread(maxSpread).EscapeMarkup()}).[/]");
            AnsiConsole.MarkupLine($"[grey]Oldest {plan.OldestUtc:yyyy-MM-dd HH:mm} · newest {plan.NewestUtc:yyyy-MM-dd HH:mm} (UTC). Restoring a set[/]");
            AnsiConsole.MarkupLine("[grey]from different nights gives a cluster that is internally inconsistent while every[/]");
            AnsiConsole.MarkupLine("[grey]individual restore reports success — the kind of failure found weeks later.[/]");
            AnsiConsole.MarkupLine("[grey]Use a consistent set, widen the window with --max-spread <hours>, or --allow-mixed.[/]");
            return 1;
        }

        if (dryRun)
        {
            CommandHelpers.ShowDryRunBanner($"restore --all --from {fromDir}");
            AnsiConsole.MarkupLine("[bold yellow]Would restore, in this order:[/]");
            foreach (var i in plan.Items)
            {
                AnsiConsole.MarkupLine($"  [grey]dalrofen-dba restore {i.Database} --file \"{i.Path.EscapeMarkup()}\" --execute[/]");
            }
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[grey]Each database is stopped, restored, and restarted in turn.[/]");
            AnsiConsole.MarkupLine("[grey]Add --execute to apply.[/]");
            return 0;
        }

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine($"[bold red]This overwrites {plan.Items.Count} live database(s). The current data is gone.[/]");
        // These warnings repeat only the overrides that were actually needed, so a complete, tight
        // set prints neither line.
        if (!plan.IsComplete)
        {
            AnsiConsole.MarkupLine($"[yellow]--allow-missing: {string.Join(", ", plan.Missing).EscapeMarkup()} will be left untouched (and will not match the rest).[/]");
        }
        if (plan.Spread > maxSpread)
        {
            AnsiConsole.MarkupLine($"[yellow]--allow-mixed: the set spans {FormatSpread(plan.Spread).EscapeMarkup()}.[/]");
        }

        // --yes or -y skips only the typed prompt. HostConfirmed and BackupGate still run
        // afterwards.
        if (!args.Any(a => a is "--yes" or "-y"))
        {
            if (!AnsiConsole.Profile.Capabilities.Interactive)
            {
                // A redirected stdout can't type the magic word either, and
                // answering Y by default would restore everything without asking.
                AnsiConsole.MarkupLine("[red]Refusing to restore every database without confirmation on a non-interactive stream.[/]");
                AnsiConsole.MarkupLine("[grey]Pass --yes to confirm from a script or scheduled task.[/]");
                return 1;
            }
            var typed = AnsiConsole.Prompt(
                new TextPrompt<string>("Type [bold red]RESTORE ALL[/] to proceed (anything else cancels):")
                    .AllowEmpty());
            // The reply is trimmed and compared ordinally, so " RESTORE ALL " proceeds while
            // "restore all" cancels. A cancel returns 0 because nothing was changed.
            if (!string.Equals(typed?.Trim(), "RESTORE ALL", StringComparison.Ordinal))
            {
                AnsiConsole.MarkupLine("[grey]Cancelled — nothing was changed.[/]");
                return 0;
            }
        }
        if (!HostConfirmed(args, "Restoring every database")) return 1;

        // The gate receives exactly the databases about to be overwritten, not the whole cluster,
        // so the missing ones under --allow-missing are not part of its check.
        if (await BackupGate.CheckAsync(services, "restore", null, plan.Items.Select(i => i.Database).ToList(), args) == BackupGate.Outcome.Stop) return 1;

        // Tracks successful restores in plan order, so a later failure can report precisely which
        // databases already hold the new data.
        var done = new List<string>();
        foreach (var item in plan.Items)
        {
            var db = item.Database;
            var label = db + " (" + CommandHelpers.FormatBytes(item.Bytes) + ")";
            // Restores are awaited strictly one after another, so at most one database is being
            // restored at any moment.
            var restoreOk = await AnsiConsole.Status().Spinner(Spinner.Known.Dots)
                .StartAsync($"Restoring {label}…", async _ => await backupSvc.RestoreAsync(db, item.Path));

            if (restoreOk)
            {
                AnsiConsole.MarkupLine($"  [green]✓[/] {db} restored from {Path.GetFileName(item.Path).EscapeMarkup()}");
                done.Add(db);
                continue;
            }

            AnsiConsole.MarkupLine($"  [red]✗ {db} failed — stopping.[/]");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[bold red]The cluster is now part-restored:[/]");
            AnsiConsole.MarkupLine($"  [green]restored:[/] {(done.Count > 0 ? string.Join(", ", done) : "(none)").EscapeMarkup()}");
            AnsiConsole.MarkupLine($"  [red]failed:[/] {db.EscapeMarkup()}");
            // Untouched means plan items neither restored nor the one that failed. For items A, B,
            // C, D with B failing, done is [A] and untouched is [C, D]. Databases left out by
            // --allow-missing are not in plan.Items and so are not listed.
            var untouched = plan.Items.Select(i => i.Database).Except(done).Where(d => d != db).ToList();
            AnsiConsole.MarkupLine($"  [yellow]untouched:[/] {(untouched.Count > 0 ? string.Join(", ", untouched) : "(none)").EscapeMarkup()}");
            AnsiConsole.MarkupLine($"[grey]Check the broker log for the failed database ([cyan]logs {db.EscapeMarkup()}[/]), then either re-run[/]");
            AnsiConsole.MarkupLine($"[grey]this command to complete the set, or restore the remainder individually.[/]");
            return 1;
        }

        AnsiConsole.WriteLine();
        // Reaching here means no restore failed, so done.Count always equals plan.Items.Count.
        AnsiConsole.MarkupLine($"[bold green]{done.Count}/{plan.Items.Count} database(s) restored.[/]");
        AnsiConsole.MarkupLine("[grey]Next: [cyan]status[/] to confirm the brokers are up, then [cyan]structure status[/] —[/]");
        AnsiConsole.MarkupLine("[grey]a restore is the usual cause of missing or off-path extents.[/]");
        return 0;
    }

    /// <summary>
    /// What would be restored, the age of each backup, and the spread across the
    /// set — because the spread is the one number that catches a mixed-night set.
    /// </summary>
    private static void ShowPlan(RestorePlan plan, string fromDir, int clusterSize)
    {
        AnsiConsole.MarkupLine($"[grey]Source: {fromDir.EscapeMarkup()}[/]");
        AnsiConsole.WriteLine();

        var table = new Table()
            .AddColumn("Database")
            .AddColumn("Backup")
            .AddColumn("Taken (UTC)")
            .AddColumn("Age")
            .AddColumn("Size");

        foreach (var c in plan.Items)
        {
            // Age is measured against the current UTC time. Under one day reads "today"; otherwise
            // whole days are truncated, so 1.9 days shows "1d". Ages strictly over 7 days are
            // highlighted yellow.
            var age = DateTime.UtcNow - c.WhenUtc;
            var ageText = age.TotalDays < 1 ? "today" : $"{(int)age.TotalDays}d";
            table.AddRow(
                c.Database,
                Path.GetFileName(c.Path).EscapeMarkup(),
                c.WhenUtc.ToString("yyyy-MM-dd HH:mm"),
                age.TotalDays > 7 ? $"[yellow]{ageText}[/]" : ageText,
                CommandHelpers.FormatBytes(c.Bytes));
        }

        // Missing databases follow the restorable rows, with placeholder cells to keep all five
        // columns filled.
        foreach (var db in plan.Missing)
        {
            table.AddRow($"[yellow]{db.EscapeMarkup()}[/]", "[yellow]— no backup found —[/]", "—", "—", "—");
        }

        AnsiConsole.Write(table);
        // clusterSize is every configured database, not the requested subset, so restoring two of
        // five reads "2 of 5".
        AnsiConsole.MarkupLine($"[grey]{plan.Items.Count} of {clusterSize} database(s) · {CommandHelpers.FormatBytes(plan.TotalBytes)} · " +
            $"backups span {FormatSpread(plan.Spread)}[/]");

        if (plan.Ignored.Count > 0)
        {
            // The doubled braces print a literal {db} in the message rather than interpolating a
            // value.
            AnsiConsole.MarkupLine($"[grey]Ignored {plan.Ignored.Count} .bkp file(s) not named {{db}}_yyyyMMdd_HHmmss.bkp for a configured database:[/]");
            // At most five ignored names are printed; with eight ignored files the remaining three
            // appear as "… and 3 more".
            foreach (var ig in plan.Ignored.Take(5))
            {
                AnsiConsole.MarkupLine($"  [grey]{ig.EscapeMarkup()}[/]");
            }
            if (plan.Ignored.Count > 5)
            {
                AnsiConsole.MarkupLine($"  [grey]… and {plan.Ignored.Count - 5} more[/]");
            }
        }

        AnsiConsole.WriteLine();
    }

    /// <summary>
    /// Picks a unit by size. 30 s gives "under a minute", 45 min gives "45 min", 90 min gives "1.5
    /// h", 47.5 h gives "47.5 h", and 72 h gives "3 days". The "0" format rounds, so 59.6 minutes
    /// prints "60 min".
    /// </summary>
    private static string FormatSpread(TimeSpan span)
    {
        if (span.TotalMinutes < 1)
        {
            return "under a minute";
        }
        if (span.TotalHours < 1)
        {
            return $"{span.TotalMinutes:0} min";
        }
        if (span.TotalHours < 48)
        {
            return $"{span.TotalHours:0.#} h";
        }
        return $"{span.TotalDays:0.#} days";
    }

    /// <summary>
    /// Apply a requested schema change, or report why there is nothing to
    /// do. <c>--if-requested</c> is what runs from the nightly task: it
    /// wraps the normal update with the request handshake, so no request
    /// at all is a harmless no-op rather than an error. Plain <c>schema update</c>
    /// (and its <c>--dry-run</c> preview) stays strict and unchanged.
    /// </summary>
    private static async Task<int> SchemaUpdateAsync(IServiceProvider services, string[] args)
    {
        // Without --if-requested the strict path runs directly, with no request file read or
        // outcome written.
        if (!args.Contains("--if-requested"))
        {
            return await SchemaUpdateCoreAsync(services, args);
        }

        // No pending request counts as success, which keeps the scheduled run from reporting an
        // error on ordinary nights.
        var request = Telvonex.Dalrofen.Dba.Schema.SchemaUpdateRequests.ReadRequest();
        if (request is null)
        {
            AnsiConsole.MarkupLine("[grey]No schema update requested — nothing to do.[/]");
            return 0;
        }

        // The preview writes no outcome and leaves the request in place. --if-requested is
        // stripped before the core call, so the core sees an ordinary dry-run invocation.
        if (CommandHelpers.IsDryRun(args))
        {
            // Previewing a request — the nightly task runs --execute. The
            // request file is left in place.
            AnsiConsole.MarkupLine($"[yellow]An update was requested {request.RequestedAt.ToLocalTime():yyyy-MM-dd HH:mm} ({request.RequestedFrom.EscapeMarkup()}).[/] [grey]Previewing it; the nightly task runs it with --execute.[/]");
            return await SchemaUpdateCoreAsync(services, [.. args.Where(a => a != "--if-requested")]);
        }

        // One start time is shared by the Running outcome and the final outcome, so both records
        // describe the same run.
        var startedAt = DateTimeOffset.UtcNow;
        await Telvonex.Dalrofen.Dba.Schema.SchemaUpdateRequests.WriteOutcomeAsync(
            new Telvonex.Dalrofen.Dba.Schema.SchemaUpdateRequests.Outcome(
                Telvonex.Dalrofen.Dba.Schema.SchemaUpdateRequests.State.Running,
                request.RequestedAt,
                startedAt,
                null,
                "Updating now — the bridge and Telvonex services are stopped for a few minutes."));

        // Cleared before the core runs so that only a summary set during this run can decide the
        // NothingToDo state or supply the final message.
        _updateSummary = null;
        int code;
        try
        {
            // An exception from the core is turned into exit code 1 with its message as the
            // summary, so a Failed outcome is still written and the request still cleared.
            code = await SchemaUpdateCoreAsync(services, [.. args.Where(a => a != "--if-requested")]);
        }
        catch (Exception ex)
        {
            _updateSummary = $"The update stopped with an error: {ex.Message}";
            code = 1;
        }

        // Any non-zero exit is Failed; a zero exit is NothingToDo only when the core left a summary
        // starting with the exact ordinal text "Already up to date", otherwise Succeeded. A null
        // summary on success therefore counts as Succeeded.
        var state = code != 0
            ? Telvonex.Dalrofen.Dba.Schema.SchemaUpdateRequests.State.Failed
            : _updateSummary?.StartsWith("Already up to date", StringComparison.Ordinal) == true
                ? Telvonex.Dalrofen.Dba.Schema.SchemaUpdateRequests.State.NothingToDo
                : Telvonex.Dalrofen.Dba.Schema.SchemaUpdateRequests.State.Succeeded;
        // When no summary exists, the message falls back on the exit code alone: "Done." for 0,
        // otherwise a pointer to the run log.
        await Telvonex.Dalrofen.Dba.Schema.SchemaUpdateRequests.WriteOutcomeAsync(
            new Telvonex.Dalrofen.Dba.Schema.SchemaUpdateRequests.Outcome(
                state,
                request.RequestedAt,
                startedAt,
                DateTimeOffset.UtcNow,
                _updateSummary ?? (code == 0 ? "Done." : "Did not finish — see the dalrofen-dba run log on the database host.")));
        // Reached after every executed run, whether it ended Failed, NothingToDo or Succeeded, and
        // only after the final outcome has been written.
        Telvonex.Dalrofen.Dba.Schema.SchemaUpdateRequests.ClearRequest();

        return code;
    }
}
