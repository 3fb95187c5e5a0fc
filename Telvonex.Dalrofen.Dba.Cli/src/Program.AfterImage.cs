/*
 * Runs the after-image subcommands (status, enable, switch, archive) and backup verification for
 * the command-line program. RunAfterImageAsync takes the subcommand from the first argument that
 * is not a flag and hands a handler the arguments after the first one. Each handler resolves the
 * environment, gets AfterImageService from the service provider, picks its databases through
 * AiTargets and prints one line or row per database. Enable, switch and archive each have a
 * dry-run path that only reads status and a live path that calls the service for each database and
 * turns any failure into exit code 1. RunBackupVerifyAsync refuses while a broker port is
 * listening, picks the backup files and runs BackupService.VerifyAsync on each, returning 0, 1 or
 * 2.
 */
using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Infrastructure.AfterImage;
using Telvonex.Dalrofen.Dba.Infrastructure.Backup;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli;

partial class Program
{
    const string LiveExtractionFailedHint =
        "[grey]If the brokers are down, start them ([cyan]dalrofen-dba start --execute[/]). " +
        "If they are running, the database login was refused — set the right credential with " +
        "[cyan]dalrofen-dba creds set[/] ([cyan]creds status[/] shows the account in use).[/]";

    static string? _updateSummary;

    // ------------------------------------------------------------------
    //  after-image: ai <status|enable|switch|archive>
    //
    //  After-imaging is what makes ROLL-FORWARD possible. A backup is a picture
    //  of one moment; an after-image log is every change since, which the
    //  database can replay up to any second. Without it a restore can only go
    //  back to the backup — everything since is gone.
    //
    //  It has an operational consequence the other DBA commands do not: when all
    //  the extents fill, OpenEdge cannot switch and the DATABASE STOPS. So this
    //  is not a one-off operation. Enabling after-imaging is a commitment to a
    //  schedule of switch + archive, and `status` is what tells you whether
    //  that schedule is being kept.
    // ------------------------------------------------------------------
    static async Task<int> RunAfterImageAsync(IServiceProvider services, string[] args)
    {
        // With no non-flag argument the word is "help", which no case matches, so the switch falls
        // through to ShowAiHelp.
        var sub = args.FirstOrDefault(a => !a.StartsWith('-'))?.ToLowerInvariant() ?? "help";

        // Each subcommand has an alias (list, begin, new) except archive. Any unknown word also
        // shows the help, and that path returns 0.
        return sub switch
        {
            "status" or "list" => await AiStatusAsync(services, args.Skip(1).ToArray()),
            "enable" or "begin" => await AiEnableAsync(services, args.Skip(1).ToArray()),
            "switch" or "new" => await AiSwitchAsync(services, args.Skip(1).ToArray()),
            "archive" => await AiArchiveAsync(services, args.Skip(1).ToArray()),
            _ => ShowAiHelp()
        };
    }

    static int ShowAiHelp()
    {
        // Doubled square brackets are Spectre markup's escape for a literal bracket, so this
        // prints "[options]" instead of reading it as a style tag.
        AnsiConsole.MarkupLine("[bold]Usage: dalrofen-dba ai <status|enable|switch|archive> [[options]][/]");
        AnsiConsole.MarkupLine("  [cyan]status[/]   Show after-imaging state and how many empty extents remain");
        AnsiConsole.MarkupLine("  [cyan]enable[/]   Add AI extents and begin after-imaging  [[needs a full backup first]]");
        AnsiConsole.MarkupLine("  [cyan]switch[/]   Switch to the next extent (rfutil aimage new)");
        AnsiConsole.MarkupLine("  [cyan]archive[/]  Copy full extents to a destination and mark them empty");
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[grey]Without after-imaging a restore can only go back to the last full backup.[/]");
        AnsiConsole.MarkupLine("[yellow]Enabling it is an ongoing commitment: extents fill, and when none is empty[/]");
        AnsiConsole.MarkupLine("[yellow]OpenEdge cannot switch and the database STOPS. Schedule switch + archive.[/]");
        return 0;
    }

    /// <summary>
    /// Picks databases in order of precedence: an explicit --db/-d list, then the first positional
    /// word, then every database the service knows. For example, "--db Rates, Cash" gives ["rates",
    /// "cash"] because entries are split on commas, trimmed, emptied ones dropped and each
    /// lowercased.
    /// </summary>
    static string[] AiTargets(string[] args, AfterImageService svc)
    {
        var db = CommandHelpers.ParseFlag(args, "--db", "-d");
        if (!string.IsNullOrWhiteSpace(db))
            return db.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(d => d.ToLowerInvariant()).ToArray();

        // The values of the ai flags are skipped, so "--to <dir>" or "--extents 4" never name a database.
        var first = CommandHelpers.FirstPositional(args, "--extents", "-e", "--size", "-s", "--dir", "--to", "-t");
        // A positional "all" is treated the same as no positional, so it falls through to the full
        // database list.
        if (!string.IsNullOrWhiteSpace(first) && first != "all")
            return [first.ToLowerInvariant()];

        return svc.Databases.ToArray();
    }

    static async Task<int> AiStatusAsync(IServiceProvider services, string[] args)
    {
        // A null environment means resolution already failed and reported itself, so the handler
        // stops with 1 without printing a table.
        if (await CommandHelpers.ResolveEnvironmentAsync(services) is null)   // live metadata needs the environment
            return 1;
        var svc = services.GetRequiredService<AfterImageService>();

        AnsiConsole.Write(new Rule("[bold cyan]After-Imaging[/]").RuleStyle("grey"));

        var table = new Table()
            .AddColumn("Database").AddColumn("AI").AddColumn("Extents")
            .AddColumn("Empty").AddColumn("Full").AddColumn("Current seq").AddColumn("State");

        // Only the critical count changes the exit code; disabled databases and unreachable ones
        // produce warnings or rows but still allow 0.
        int disabled = 0, critical = 0;

        foreach (var db in AiTargets(args, svc))
        {
            var st = await svc.GetStatusAsync(db);
            // An unreachable database gets a row of dashes with the error text and is not counted
            // as disabled or critical.
            if (!st.Reachable)
            {
                table.AddRow(db, "[red]?[/]", "—", "—", "—", "—",
                    $"[red]{Markup.Escape(st.Error ?? "unreadable")}[/]");
                continue;
            }

            if (!st.Enabled)
            {
                disabled++;
                table.AddRow(db, "[yellow]off[/]",
                    "—", "—", "—", "—",
                    "[yellow]no roll-forward — recovery stops at the last backup[/]");
                continue;
            }

            // IsCritical is tested before IsLow, so a database that is both shows only the
            // stronger warning.
            var health = st.IsCritical ? "[red]NO EMPTY EXTENT — next switch fails[/]"
                       : st.IsLow      ? "[yellow]one spare left — archive now[/]"
                       :                 "[green]ok[/]";
            if (st.IsCritical) critical++;

            // The current-sequence column shows 0 when the status has no busy extent.
            table.AddRow(db,
                "[green]on[/]",
                st.Extents.Count.ToString(),
                st.EmptyCount.ToString(),
                st.FullCount > 0 ? $"[yellow]{st.FullCount}[/]" : "0",
                (st.Busy?.Sequence ?? 0).ToString(),
                health);
        }

        AnsiConsole.Write(table);

        if (disabled > 0)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine($"[yellow]⚠ After-imaging is off on {disabled} database(s).[/]");
            AnsiConsole.MarkupLine("[grey]A restore can only return to the last full backup — everything since is lost.[/]");
            AnsiConsole.MarkupLine("[grey]Enable with: backup online --execute, then ai enable --execute[/]");
        }

        if (critical > 0)
        {
            AnsiConsole.MarkupLine($"[red]✗ {critical} database(s) have no empty AI extent — the next switch will fail and the database will stop.[/]");
            AnsiConsole.MarkupLine("[grey]Run 'ai archive --to <dir> --execute' now.[/]");
            return 1;
        }

        return 0;
    }

    static async Task<int> AiEnableAsync(IServiceProvider services, string[] args)
    {
        if (await CommandHelpers.ResolveEnvironmentAsync(services) is null)
            return 1;
        var svc = services.GetRequiredService<AfterImageService>();
        bool isDryRun = CommandHelpers.IsDryRun(args);

        // A missing or non-numeric flag value falls back to the default, so "--extents x" gives 4
        // extents and no --size gives 8192 blocks.
        int count = int.TryParse(CommandHelpers.ParseFlag(args, "--extents", "-e"), out var c) ? c : 4;
        int blocks = int.TryParse(CommandHelpers.ParseFlag(args, "--size", "-s"), out var s) ? s : 8192;
        // The directory may be null; it is passed to EnableAsync as is.
        var dir = CommandHelpers.ParseFlag(args, "--dir");

        var targets = AiTargets(args, svc);

        AnsiConsole.Write(
            new Rule(isDryRun ? "[bold yellow]Enable After-Imaging — Dry Run[/]"
                              : "[bold cyan]Enable After-Imaging[/]")
                .RuleStyle(isDryRun ? "yellow" : "grey"));

        AnsiConsole.MarkupLine("[yellow]After-imaging is an ongoing commitment, not a one-off setting.[/]");
        AnsiConsole.MarkupLine("[grey]Extents fill as the database is used. When none is empty OpenEdge cannot switch[/]");
        AnsiConsole.MarkupLine("[grey](\"Failed to switch to next after-image extent\") and the DATABASE STOPS.[/]");
        AnsiConsole.MarkupLine("[grey]Before enabling, plan the cycle: schedule 'ai switch' and 'ai archive'.[/]");
        AnsiConsole.WriteLine();

        // The dry run only reads each database's status: databases already enabled are reported as
        // unchanged and the rest show the extent count, size and the two steps that would run.
        if (isDryRun)
        {
            CommandHelpers.ShowDryRunBanner("ai enable");
            foreach (var db in targets)
            {
                var st = await svc.GetStatusAsync(db);
                if (st.Enabled)
                {
                    AnsiConsole.MarkupLine($"  [grey]{db}: already enabled — no change[/]");
                    continue;
                }
                AnsiConsole.MarkupLine($"  [cyan]{db}[/]");
                AnsiConsole.MarkupLine($"     add {count} fixed AI extent(s) of {blocks} blocks");
                AnsiConsole.MarkupLine($"     prostrct add, then rfutil -C aimage begin");
            }
            AnsiConsole.MarkupLine("[grey]A full backup is required first — OpenEdge refuses otherwise.[/]");
            AnsiConsole.MarkupLine("[grey]Add --execute to enable.[/]");
            return 0;
        }

        // The broker check comes before the confirmation, so the operator is never asked to
        // confirm a change that cannot start; if the brokers are not down the command returns 1.
        if (!await EnsureBrokersDownAsync(services, "ai enable"))
            return 1;

        // --yes, -y or --force skip the prompt. The prompt defaults to no, and declining returns 0
        // because nothing was attempted.
        if (!args.Any(a => a is "--yes" or "-y" or "--force"))
        {
            if (!AnsiConsole.Confirm(
                    $"Enable after-imaging on {targets.Length} database(s), and commit to scheduling switch + archive?",
                    defaultValue: false))
                return 0;
        }

        int failed = 0;
        // Every target is attempted even after a failure; the failure count decides the exit code
        // at the end.
        foreach (var db in targets)
        {
            var r = await svc.EnableAsync(db, dir, count, blocks);
            AnsiConsole.MarkupLine(r.Success
                ? $"  [green]✓[/] {r.DatabaseName} — {Markup.Escape(r.Detail)}"
                : $"  [red]✗ {r.DatabaseName} — {Markup.Escape(r.Detail)}[/]");
            if (!r.Success) failed++;
        }

        // The scheduling reminder appears only when every database was enabled.
        if (failed == 0)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[yellow]Now schedule the cycle, or the database will stop when the extents fill:[/]");
            AnsiConsole.MarkupLine("  [cyan]dalrofen-dba ai switch --execute[/]   [grey](e.g. hourly)[/]");
            AnsiConsole.MarkupLine("  [cyan]dalrofen-dba ai archive --to <dir> --execute[/]   [grey](after each switch)[/]");
        }

        return failed == 0 ? 0 : 1;
    }

    static async Task<int> AiSwitchAsync(IServiceProvider services, string[] args)
    {
        if (await CommandHelpers.ResolveEnvironmentAsync(services) is null)
            return 1;
        var svc = services.GetRequiredService<AfterImageService>();
        bool isDryRun = CommandHelpers.IsDryRun(args);
        var targets = AiTargets(args, svc);

        AnsiConsole.Write(
            new Rule(isDryRun ? "[bold yellow]AI Switch — Dry Run[/]" : "[bold cyan]AI Switch[/]")
                .RuleStyle(isDryRun ? "yellow" : "grey"));

        // The dry run gives one of three outcomes per database: after-imaging off, no empty extent
        // so the switch would fail, or the number of empty extents available.
        if (isDryRun)
        {
            CommandHelpers.ShowDryRunBanner("ai switch");
            foreach (var db in targets)
            {
                var st = await svc.GetStatusAsync(db);
                AnsiConsole.MarkupLine(!st.Enabled
                    ? $"  [grey]{db}: after-imaging off — nothing to switch[/]"
                    : st.EmptyCount == 0
                      ? $"  [red]{db}: no empty extent — the switch would FAIL[/]"
                      : $"  {db}: switch to the next of {st.EmptyCount} empty extent(s)");
            }
            AnsiConsole.MarkupLine("[grey]Add --execute to switch.[/]");
            return 0;
        }

        int failed = 0;
        foreach (var db in targets)
        {
            // The live path re-reads status for each database and skips one with after-imaging off
            // without counting it as a failure. An empty count of zero is not checked here;
            // SwitchAsync is called and its result decides.
            var st = await svc.GetStatusAsync(db);
            if (!st.Enabled)
            {
                AnsiConsole.MarkupLine($"  [grey]{db}: after-imaging off — skipped[/]");
                continue;
            }
            var r = await svc.SwitchAsync(db);
            AnsiConsole.MarkupLine(r.Success
                ? $"  [green]✓[/] {r.DatabaseName} — {Markup.Escape(r.Detail)}"
                : $"  [red]✗ {r.DatabaseName} — {Markup.Escape(r.Detail)}[/]");
            if (!r.Success) failed++;
        }

        return failed == 0 ? 0 : 1;
    }

    static async Task<int> AiArchiveAsync(IServiceProvider services, string[] args)
    {
        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (env is null)
            return 1;
        var svc = services.GetRequiredService<AfterImageService>();
        bool isDryRun = CommandHelpers.IsDryRun(args);

        // Without --to/-t the destination is an "ai" folder under the environment's backup path.
        var to = CommandHelpers.ParseFlag(args, "--to", "-t")
                 ?? System.IO.Path.Combine(env.BackupPath, "ai");
        var targets = AiTargets(args, svc);

        AnsiConsole.Write(
            new Rule(isDryRun ? "[bold yellow]AI Archive — Dry Run[/]" : "[bold cyan]AI Archive[/]")
                .RuleStyle(isDryRun ? "yellow" : "grey"));

        // The destination is printed in both the dry run and the live run.
        AnsiConsole.MarkupLine($"[grey]Archive to:[/] [cyan]{Markup.Escape(to)}[/]");

        if (isDryRun)
        {
            CommandHelpers.ShowDryRunBanner("ai archive");
            foreach (var db in targets)
            {
                var st = await svc.GetStatusAsync(db);
                if (!st.Enabled)
                {
                    AnsiConsole.MarkupLine($"  [grey]{db}: after-imaging off[/]");
                    continue;
                }
                // AwaitingArchive lists the full extents; each is printed with its number,
                // sequence and path so the operator sees exactly which files would be copied.
                var full = st.AwaitingArchive.ToList();
                AnsiConsole.MarkupLine(full.Count == 0
                    ? $"  [grey]{db}: no full extents[/]"
                    : $"  [cyan]{db}[/]: {full.Count} full extent(s) would be copied then emptied");
                foreach (var e in full)
                    AnsiConsole.MarkupLine($"     [grey]extent {e.Number} (seq {e.Sequence}) — {Markup.Escape(e.Path)}[/]");
            }
            AnsiConsole.MarkupLine("[grey]Add --execute to archive.[/]");
            return 0;
        }

        int failed = 0;
        foreach (var db in targets)
        {
            // ArchiveAsync returns a list of results for one database, and every failed entry adds
            // to the count, so one database can add several failures. This path does not check
            // Enabled first.
            var results = await svc.ArchiveAsync(db, to);
            foreach (var r in results)
            {
                AnsiConsole.MarkupLine(r.Success
                    ? $"  [green]✓[/] {r.DatabaseName} — {Markup.Escape(r.Detail)}"
                    : $"  [red]✗ {r.DatabaseName} — {Markup.Escape(r.Detail)}[/]");
                if (!r.Success) failed++;
            }
        }

        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Verify that backup files actually read back.
    ///
    /// A backup is not a backup until it has been restored — the only honest
    /// test is running the OpenEdge backup-verification path (`prorest -vf`)
    /// against it, which reads the whole file and checks its internal
    /// consistency without writing any database. A backup that never gets
    /// tested is a hope, not a recovery option.
    /// </summary>
    static async Task<int> RunBackupVerifyAsync(IServiceProvider services, string[] args)
    {
        // Resolves the environment first because the default search folder is the environment's
        // backup path.
        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (env is null)
            return 1;
        var cluster = CommandHelpers.ResolveCluster(services);
        var backupSvc = services.GetRequiredService<BackupService>();

        var file = CommandHelpers.ParseFlag(args, "--file", "-f");
        var dbFlag = CommandHelpers.ParseFlag(args, "--db", "-d");
        // Backups are looked for in --output/-o when given, otherwise in the backup path.
        var searchDir = CommandHelpers.ParseFlag(args, "--output", "-o") ?? env.BackupPath;

        AnsiConsole.Write(new Rule("[bold cyan]Verify Backup[/]").RuleStyle("grey"));

        // ── The database must not be running ──
        //     prorest -vf verifies a backup against the database it was taken
        //     from, and refuses to touch one that is in multi-user mode.
        var ports = await services.GetRequiredService<OeProcessManager>().GetAllPortStatusAsync();
        // Any listening broker port blocks verification, including the ports of databases not
        // being verified.
        var openPorts = ports.Where(p => p.IsOpen).ToList();

        // Only --force overrides the refusal, and the refusal returns 2, the same code as an
        // inconclusive result.
        if (openPorts.Count > 0 && !args.Any(a => a == "--force"))
        {
            AnsiConsole.MarkupLine($"[yellow]⚠ {openPorts.Count} broker port(s) are listening.[/]");
            AnsiConsole.MarkupLine("[grey]prorest -vf verifies a backup against its own database and cannot do so while[/]");
            AnsiConsole.MarkupLine("[grey]that database is running — it refuses with \"in use in multi-user mode\".[/]");
            AnsiConsole.MarkupLine("[grey]Verification therefore needs a maintenance window:[/]");
            AnsiConsole.MarkupLine("  [cyan]dalrofen-dba stop --execute[/]");
            AnsiConsole.MarkupLine("  [cyan]dalrofen-dba backup verify[/]");
            AnsiConsole.MarkupLine("  [cyan]dalrofen-dba start --execute[/]");
            AnsiConsole.MarkupLine("[grey]--force runs anyway (every database will report inconclusive).[/]");
            return 2;
        }

        // ── Resolve the files to test ──
        var targets = new List<(string DbName, string Path)>();

        if (!string.IsNullOrWhiteSpace(file))
        {
            // With --file, --db is taken as one database name, not split on commas. Without it the
            // name is guessed from the file name against the cluster's databases, and no match
            // stops the command with 1.
            var dbName = dbFlag ?? GuessDatabaseFromFileName(file, cluster.Databases.Keys);
            if (dbName == null)
            {
                AnsiConsole.MarkupLine("[red]Could not tell which database that backup belongs to — pass --db.[/]");
                return 1;
            }
            targets.Add((dbName, file));
        }
        else
        {
            // Without --file, --db is a comma list; with no --db every database in the cluster is
            // checked.
            var dbNames = string.IsNullOrWhiteSpace(dbFlag)
                ? cluster.Databases.Keys.ToArray()
                : dbFlag.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            if (!Directory.Exists(searchDir))
            {
                AnsiConsole.MarkupLine($"[red]Backup directory not found: {Markup.Escape(searchDir)}[/]");
                return 1;
            }

            foreach (var dbName in dbNames)
            {
                // The pattern "<db>_*.bkp" matches the online backup naming, and the newest file
                // by last write time is chosen. For example, a database "rates" with two files
                // matching "rates_*.bkp" uses whichever was written last.
                var newest = Directory.GetFiles(searchDir, $"{dbName}_*.bkp")
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault();

                // A database with no matching file only gets a warning and adds no target; the
                // command fails only if no database has one.
                if (newest == null)
                {
                    AnsiConsole.MarkupLine($"  [yellow]⚠ {dbName}: no .bkp found in {Markup.Escape(searchDir)}[/]");
                    continue;
                }
                targets.Add((dbName, newest.FullName));
            }
        }

        // No targets at all returns 1, with a note that offline backups are directories and cannot
        // be checked this way.
        if (targets.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]Nothing to verify.[/]");
            AnsiConsole.MarkupLine("[grey]An online backup writes {db}_{timestamp}.bkp; an offline backup is a[/]");
            AnsiConsole.MarkupLine("[grey]directory of extents and is not verifiable this way.[/]");
            return 1;
        }

        // ── Run the verification ──
        var table = new Table()
            .AddColumn("Database").AddColumn("Backup").AddColumn("Size")
            .AddColumn("Age").AddColumn("Result");

        int failed = 0, inconclusive = 0;

        foreach (var t in targets)
        {
            // A path given with --file that does not exist is counted as a failure, not skipped.
            if (!File.Exists(t.Path))
            {
                table.AddRow(t.DbName, Markup.Escape(t.Path), "—", "—", "[red]not found[/]");
                failed++;
                continue;
            }

            var info = new FileInfo(t.Path);
            var age = DateTime.UtcNow - info.LastWriteTimeUtc;
            var ageDays = age.TotalDays;
            // Ages under one day show "today"; otherwise whole days are truncated, so 2.9 days
            // shows "2d". The yellow highlight compares the raw value, so 7.5 days shows a yellow
            // "7d" while exactly 7.0 does not.
            var ageText = ageDays < 1 ? "today" : $"{(int)ageDays}d";
            // The limit sized from the file length appears only in the spinner text; VerifyAsync
            // is given just the database name and the path.
            var limit = BackupService.VerifyTimeoutFor(info.Length);

            var result = await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .StartAsync(
                    $"Verifying {t.DbName} ({CommandHelpers.FormatBytes(info.Length)}, up to {limit.TotalMinutes:0} min)…",
                    _ => backupSvc.VerifyAsync(t.DbName, t.Path));

            // Any state other than Verified or Failed is shown as inconclusive.
            var mark = result.State switch
            {
                BackupService.VerifyState.Verified => "[green]✓ verified[/]",
                BackupService.VerifyState.Failed => "[red]✗ FAILED[/]",
                _ => "[yellow]? inconclusive[/]"
            };

            // Verified adds to neither counter, so the totals below are computed from failed and
            // inconclusive alone.
            if (result.State == BackupService.VerifyState.Failed) failed++;
            else if (result.State == BackupService.VerifyState.Inconclusive) inconclusive++;

            table.AddRow(
                t.DbName,
                Markup.Escape(Path.GetFileName(t.Path)),
                CommandHelpers.FormatBytes(info.Length),
                ageDays > 7 ? $"[yellow]{ageText}[/]" : ageText,
                mark);

            if (!string.IsNullOrWhiteSpace(result.Detail))
                AnsiConsole.MarkupLine($"     [grey]{t.DbName}: {Markup.Escape(result.Detail)}[/]");
        }

        AnsiConsole.Write(table);

        // A failure takes precedence: any failed backup returns 1 even if others were
        // inconclusive. Only when none failed can inconclusive results return 2.
        if (failed > 0)
        {
            AnsiConsole.MarkupLine($"[red]✗ {failed} of {targets.Count} backup(s) did not verify.[/]");
            AnsiConsole.MarkupLine("[grey]A backup that fails prorest -vf will not restore. Take a fresh one and[/]");
            AnsiConsole.MarkupLine("[grey]investigate before relying on it.[/]");
            return 1;
        }

        if (inconclusive > 0)
        {
            AnsiConsole.MarkupLine($"[yellow]? {inconclusive} of {targets.Count} backup(s) could not be checked.[/]");
            AnsiConsole.MarkupLine("[grey]This is not a failed verification — prorest didn't finish or wasn't available.[/]");
            AnsiConsole.MarkupLine("[grey]Re-run when the volume is quieter; large backups take a while to read.[/]");
            return 2;
        }

        // Reached only when every target verified, so both numbers are the same target count.
        AnsiConsole.MarkupLine($"[bold green]{targets.Count}/{targets.Count} backup(s) verified[/]");
        AnsiConsole.MarkupLine("[grey]prorest -vf confirms the backup reads and is internally consistent. It does[/]");
        AnsiConsole.MarkupLine("[grey]not prove the data is current — check the age column for that.[/]");
        return 0;
    }
}
