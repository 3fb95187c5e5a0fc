/*
 * Handles two CLI verbs: `schedule`, which installs, lists or removes Windows scheduled tasks
 * through TaskSchedulerService, and `schema`, which dispatches to its sub-commands or prints
 * usage. An install resolves the job from ScheduledJobs, then runs a chain of refusals: unknown
 * type, unresolvable after-image destination, a SYSTEM task aimed at a network path, no database
 * with after-imaging, and a schema job with no stored credential. The last two can be bypassed
 * with --force. Only then are the task arguments built and either previewed (dry run) or created
 * after an elevation check. Exit code 1 marks a refusal or a failed create or query, and 0
 * everything else.
 */
using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Infrastructure.AfterImage;
using Telvonex.Dalrofen.Dba.Infrastructure.Scheduling;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli;

internal partial class Program
{
    /// <summary>
    /// Returns a process exit code. The action is the first argument not starting with '-',
    /// lowercased, with "list" when there is none. The dry-run flag affects install and remove
    /// only; list neither previews nor needs elevation.
    /// </summary>
    private static async Task<int> RunScheduleAsync(IServiceProvider services, string[] args)
    {
        var dryRun = CommandHelpers.IsDryRun(args);
        var schedulerService = services.GetRequiredService<TaskSchedulerService>();
        var action = args.FirstOrDefault(a => !a.StartsWith('-'))?.ToLowerInvariant() ?? "list";
        // Environment.ProcessPath is the running executable's full path, so the task calls back
        // into this same binary. The bare file name is used only when the runtime cannot report
        // the path.
        var exePath = Environment.ProcessPath ?? "dalrofen-dba.exe";

        switch (action)
        {
            case "install":
            case "add":
            {
                // Each flag falls back to a default except --name, which is derived from the job
                // type below, and --password, which stays null when not given.
                var taskName = CommandHelpers.ParseFlag(args, "--name", "-n");
                var jobType = CommandHelpers.ParseFlag(args, "--type", "-t") ?? "online";
                var startTime = CommandHelpers.ParseFlag(args, "--at", "-a") ?? "02:00";
                var daysStr = CommandHelpers.ParseFlag(args, "--days", "-d") ?? "MON,TUE,WED,THU,FRI,SAT,SUN";
                var scheduleType = CommandHelpers.ParseFlag(args, "--schedule", "-s") ?? "daily";
                var runAs = CommandHelpers.ParseFlag(args, "--run-as", "--user") ?? "SYSTEM";
                var runAsPassword = CommandHelpers.ParseFlag(args, "--password", "--pw");

                // Resolve the job up front — an unknown type fails with a reason
                // rather than scheduling something the operator did not ask for.
                var job = ScheduledJobs.Find(jobType);
                // An unknown type stops here, before any environment lookup or elevation. Every
                // known type is listed, padded to 10 characters so the descriptions line up.
                if (job is null)
                {
                    AnsiConsole.MarkupLine($"[red]Unknown --type '{Markup.Escape(jobType)}'.[/]");
                    foreach (var known in ScheduledJobs.All)
                        AnsiConsole.MarkupLine($"  [cyan]{known.Type.PadRight(10)}[/] [grey]{Markup.Escape(known.Description)}[/]");
                    return 1;
                }

                // Only fills in a name when --name was absent. For example, `--type cleanup` gives
                // "Backup Cleanup", shown in the preview as "Dalrofen DBA - Backup Cleanup". Every
                // type not listed, including the default "online", becomes "Daily Backup".
                taskName ??= job.Type switch
                {
                    "ai-switch" => "AI Switch",
                    "ai-archive" => "AI Archive",
                    "cleanup" => "Backup Cleanup",
                    "schema-apply" => "Schema Apply",
                    "schema-update" => "Schema Update",
                    "maintenance-watchdog" => "Maintenance Watchdog",
                    _ => "Daily Backup"
                };

                // Where the job writes. Resolved here as well as passed on, so a
                // SYSTEM task can be refused over a network path BEFORE it is
                // scheduled — a task that cannot reach its destination just fails
                // every run while still looking scheduled.
                var env = await CommandHelpers.ResolveEnvironmentAsync(services);
                // --output takes precedence over the configured backupPath. With no --output and
                // no resolvable environment, backupTarget stays null.
                var backupTarget = CommandHelpers.ParseFlag(args, "--output", "-o") ?? env?.BackupPath;
                // Compared case-insensitively, so "system" and "System" also count as the SYSTEM
                // account.
                var isSystemRun = runAs.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase);

                // The after-image job's destination: `--to` if given, otherwise
                // backupPath\ai, passed explicitly to the job.
                string? jobDestination = null;
                // Only jobs that declare a DestinationFlag get a destination of their own. For
                // those, --to wins. Otherwise the path is backupPath plus "ai", e.g. D:\Backups
                // becomes D:\Backups\ai. With neither --to nor a resolvable environment the
                // install is refused.
                if (job.DestinationFlag is not null)
                {
                    jobDestination = CommandHelpers.ParseFlag(args, "--to", null)
                        ?? (env is null ? null : Path.Combine(env.BackupPath, "ai"));

                    if (string.IsNullOrWhiteSpace(jobDestination))
                    {
                        AnsiConsole.MarkupLine($"[red]✗ '{Markup.Escape(job.Type)}' writes after-image extents somewhere and no destination could be resolved.[/]");
                        AnsiConsole.MarkupLine("[grey]Pass --to <dir>, or configure backupPath so it can default to backupPath\\ai.[/]");
                        return 1;
                    }
                }

                // The path tested for reachability: the archive destination for after-image jobs,
                // the backup target for all others. The backup target may be null.
                var destination = jobDestination ?? backupTarget;

                if (isSystemRun && NetworkPath.IsNetwork(destination))
                {
                    // Names the setting that produced the path, so the operator knows whether to
                    // change --to/backupPath\ai or --output/backupPath.
                    var which = jobDestination is not null ? "after-image archive destination" : "backup path";
                    AnsiConsole.MarkupLine($"[red]✗ The {which} is on a network path ({Markup.Escape(destination!)}).[/]");
                    AnsiConsole.MarkupLine("[grey]A task running as SYSTEM has no mapped drives and no network[/]");
                    AnsiConsole.MarkupLine("[grey]credentials, so it would fail every run while still looking scheduled.[/]");
                    AnsiConsole.MarkupLine("[yellow]Use --run-as <account> --password <pw>, or point it at a local disk.[/]");
                    return 1;
                }

                // An after-image job on a host where nothing is archiving does exactly
                // what it is told, reports success, and guards nothing.
                if (job.RequiresAfterImaging)
                {
                    // Matched as an exact token; "--force" anywhere in args skips both the
                    // enabled-database check and the partial-coverage warning.
                    if (!args.Any(a => a == "--force"))
                    {
                        var aiStatuses = await services.GetRequiredService<AfterImageService>().GetAllStatusAsync();
                        // Only databases that report after-imaging as enabled count as covered. An
                        // empty list refuses the install.
                        var enabled = aiStatuses.Where(a => a.Enabled).Select(a => a.DatabaseName).ToList();

                        if (enabled.Count == 0)
                        {
                            AnsiConsole.MarkupLine($"[red]✗ After-imaging is not enabled on any database, so '{Markup.Escape(job.Type)}' would do nothing.[/]");
                            AnsiConsole.MarkupLine("[grey]It would still run on schedule and report success, which reads as a working cycle.[/]");
                            AnsiConsole.MarkupLine("[yellow]Enable it first: [cyan]dalrofen-dba backup online -x[/] then [cyan]dalrofen-dba ai enable -x[/].[/]");
                            AnsiConsole.MarkupLine("[grey]--force schedules it anyway (for a host where AI is enabled later).[/]");
                            return 1;
                        }

                        // Only reachable databases with after-imaging off are named. An
                        // unreachable database neither blocks the install nor appears in this
                        // warning, which does not change the exit code.
                        var absent = aiStatuses.Where(a => a.Reachable && !a.Enabled).Select(a => a.DatabaseName).ToList();
                        if (absent.Count > 0)
                            AnsiConsole.MarkupLine($"[yellow]⚠ After-imaging is off for {Markup.Escape(string.Join(", ", absent))} — this job only covers {Markup.Escape(string.Join(", ", enabled))}.[/]");
                    }
                }

                // A scheduled CLI has no operator, so a schema job without a stored
                // credential is refused instead of being scheduled to fail.
                if (jobType == "schema"
                    || job == ScheduledJobs.SchemaApply || job == ScheduledJobs.SchemaUpdate)
                {
                    // Reached when the raw --type was exactly "schema" (case-sensitive) or when
                    // the resolved job is the schema-apply or schema-update job. --force skips the
                    // credential lookup entirely. A null credential refuses the install, and this
                    // method adds only the --force hint.
                    if (!args.Any(a => a == "--force"))
                    {
                        var credentials = await CommandHelpers.RequireCredentialsAsync(
                            services, null, $"scheduled {job.Command}", false);

                        if (credentials is null)
                        {
                            AnsiConsole.MarkupLine("[grey]Re-run with --force to schedule it anyway (it will fail until a credential is stored).[/]");
                            return 1;
                        }
                    }
                }

                // jobDestination is null for jobs without a destination flag. The run-log
                // directory goes into the arguments so every scheduled run writes its own log
                // there.
                var taskArguments = ScheduledJobs.BuildArguments(job, SiteStatePaths.LogsDir(), jobDestination);

                // Called before the dry-run branch, so the preview and the real install both show
                // its output.
                await WarnIfAiPartnerMissingAsync(schedulerService, job);

                // The preview returns 0 before the elevation check, so it runs without
                // administrator rights and creates nothing.
                if (dryRun)
                {
                    AnsiConsole.Write(new Rule("[bold yellow]Schedule — Dry Run[/]").RuleStyle("yellow"));
                    CommandHelpers.ShowDryRunBanner($"schedule install --name \"{taskName}\"");
                    AnsiConsole.MarkupLine("[bold yellow]Would create Windows scheduled task:[/]");
                    AnsiConsole.MarkupLine($"  Task name:  [cyan]Dalrofen DBA - {taskName}[/]");
                    AnsiConsole.MarkupLine($"  Job:        [cyan]{job.Type}[/] [grey]— {Markup.Escape(job.Description)}[/]");
                    AnsiConsole.MarkupLine($"  Schedule:   [cyan]{scheduleType}[/] at [cyan]{startTime}[/]");
                    AnsiConsole.MarkupLine($"  Command:    [grey]{exePath} {Markup.Escape(taskArguments)}[/]");
                    AnsiConsole.MarkupLine($"  Runs as:    [cyan]{Markup.Escape(runAs)}[/] [grey](highest privileges — runs whether or not anyone is logged on)[/]");
                    AnsiConsole.MarkupLine(jobDestination is not null
                        ? $"  Archives to:[grey] {Markup.Escape(jobDestination)}[/]"
                        : $"  Backups to: [grey]{Markup.Escape(backupTarget ?? "(configured backupPath)")}[/]");
                    AnsiConsole.MarkupLine($"  Run logs:   [grey]{Markup.Escape(SiteStatePaths.LogsDir())} (one file per run, 30-day retention)[/]");
                    AnsiConsole.MarkupLine($"  Reporting:  [grey]{Markup.Escape(DescribeCentralReporting())}[/]");
                    AnsiConsole.WriteLine();
                    // Warns about a non-SYSTEM account given without --password. This warning
                    // appears only in the preview; the real install passes the null password
                    // straight to CreateTaskAsync.
                    if (!isSystemRun && string.IsNullOrEmpty(runAsPassword))
                        AnsiConsole.MarkupLine("[yellow]⚠ --run-as without --password: Windows will prompt, or the task won't run unattended.[/]");
                    AnsiConsole.MarkupLine("[grey]An existing task of the same name is replaced (and adopts this identity).[/]");
                    AnsiConsole.MarkupLine("[grey]Add --execute to create the scheduled task.[/]");
                    return 0;
                }

                // A non-null int means elevation was refused, and that value becomes the exit
                // code. A null result lets the install continue.
                if (CommandHelpers.EnsureElevated("schedule install") is int installDenied)
                    return installDenied;

                AnsiConsole.Write(new Rule("[bold cyan]Install Scheduled Task[/]").RuleStyle("grey"));
                // Schedule type, start time and day list are passed through as given. Nothing in
                // this method validates them, so the scheduler's result is the only check.
                var createResult = await schedulerService.CreateTaskAsync(
                    taskName, exePath, taskArguments, scheduleType, startTime, daysStr, runAs, runAsPassword);

                // A failed create prints its reason and exits 1, so a script sees that no task
                // was created.
                if (createResult.Success)
                {
                    // Name the account it will run under — that identity is what
                    // decides whether network paths and backup credentials work.
                    AnsiConsole.MarkupLine($"[green]✓ Task '{createResult.TaskName}' created — runs as {Markup.Escape(runAs)}.[/]");
                    // A successful create only means the task exists; whether its runs succeed
                    // shows up later in the list's Last Result column.
                    AnsiConsole.MarkupLine("[grey]Verify with 'schedule list' after the first scheduled run — the Last Result[/]");
                    AnsiConsole.MarkupLine("[grey]column shows whether it actually succeeded.[/]");
                    AnsiConsole.MarkupLine($"[grey]Reporting: {Markup.Escape(DescribeCentralReporting())}.[/]");
                }
                else
                {
                    AnsiConsole.MarkupLine($"[red]✗ Failed to create task '{createResult.TaskName}'.[/]");
                    // Show the scheduler's own error text when there is one.
                    if (!string.IsNullOrWhiteSpace(createResult.Error))
                        AnsiConsole.MarkupLine($"[grey]{Markup.Escape(createResult.Error)}[/]");
                    return 1;
                }

                // A successful create leaves the switch and exits with 0 at the end of the method.
                break;
            }

            case "list":
                AnsiConsole.Write(new Rule("[bold cyan]Scheduled Tasks[/]").RuleStyle("grey"));
                var listResult = await schedulerService.ListTasksAsync();
                // A failed query exits 1 before any table is drawn. When the Error text is null
                // the message ends after the colon.
                if (!listResult.Success)
                {
                    // Say the query itself failed, so it does not read like a host
                    // with no tasks.
                    AnsiConsole.MarkupLine($"[red]✗ Could not read the scheduled tasks: {(listResult.Error is null ? null : Markup.Escape(listResult.Error))}[/]");
                    AnsiConsole.MarkupLine("[grey]This is not the same as having no tasks — re-run, or check with 'schtasks /query'.[/]");
                    return 1;
                }
                // An empty result is a successful query with no matching tasks, so it exits 0.
                if (listResult.Tasks.Count == 0)
                {
                    AnsiConsole.MarkupLine("[grey]No Dalrofen DBA scheduled tasks found.[/]");
                    AnsiConsole.MarkupLine("Run [cyan]dalrofen-dba schedule install[/] to create one.");
                    break;
                }
                var table = new Table()
                    .AddColumn("Task Name")
                    .AddColumn("Runs As")
                    .AddColumn("Next Run")
                    .AddColumn("Status")
                    .AddColumn("Last Run")
                    .AddColumn("Last Result");

                foreach (var task in listResult.Tasks)
                {
                    // Every value from the scheduler is escaped, because a bracket in a name or
                    // result would otherwise be parsed as Spectre markup. A blank run-as shows
                    // "?", and a blank last run or result shows a dash. LastRunFailed alone
                    // decides red; any other non-blank result shows green.
                    table.AddRow(
                        Markup.Escape(task.Name),
                        string.IsNullOrWhiteSpace(task.RunAsUser) ? "[grey]?[/]" : Markup.Escape(task.RunAsUser),
                        Markup.Escape(task.NextRunTime),
                        Markup.Escape(task.Status),
                        string.IsNullOrWhiteSpace(task.LastRunTime) ? "[grey]—[/]" : Markup.Escape(task.LastRunTime),
                        task.LastRunFailed
                            ? $"[red]{Markup.Escape(task.LastResult)}[/]"
                            : string.IsNullOrWhiteSpace(task.LastResult) ? "[grey]—[/]" : $"[green]{Markup.Escape(task.LastResult)}[/]");
                }

                AnsiConsole.Write(table);

                // Failing tasks are only reported; the list still exits 0.
                var failing = listResult.Tasks.Count(t => t.LastRunFailed);
                if (failing > 0)
                    AnsiConsole.MarkupLine($"[red]⚠ {failing} task(s) last ran with a non-zero result — the backup did not succeed.[/]");
                break;

            case "remove":
            case "delete":
            {
                // With no --name, this command removes every Dalrofen DBA task rather than none.
                var taskName = CommandHelpers.ParseFlag(args, "--name", "-n");

                if (dryRun)
                {
                    AnsiConsole.Write(new Rule("[bold yellow]Schedule — Dry Run[/]").RuleStyle("yellow"));
                    // With no --name, remove means every Dalrofen DBA task. The preview spells this
                    // out as "--all" so that the scope is visible.
                    CommandHelpers.ShowDryRunBanner($"schedule remove{(taskName != null ? $" --name \"{taskName}\"" : " --all")}");
                    AnsiConsole.MarkupLine(taskName != null
                        ? $"[yellow]Would remove task 'Dalrofen DBA - {taskName}'.[/]"
                        : "[yellow]Would remove all Dalrofen DBA scheduled tasks.[/]");
                    AnsiConsole.MarkupLine("[grey]Add --execute to apply.[/]");
                    return 0;
                }

                // Removing a scheduled task needs elevation (schtasks /delete).
                if (CommandHelpers.EnsureElevated("schedule remove") is int removeDenied)
                    return removeDenied;

                AnsiConsole.Write(new Rule("[bold cyan]Remove Scheduled Tasks[/]").RuleStyle("grey"));
                // Elevation is checked before anything is removed, so a denied run removes
                // nothing.
                if (taskName != null)
                {
                    // The outcome is printed but not turned into an exit code.
                    var removeResult = await schedulerService.RemoveTaskAsync(taskName);
                    AnsiConsole.MarkupLine(removeResult.Success
                        ? $"[green]✓ Removed '{removeResult.TaskName}'.[/]"
                        : $"[red]✗ Failed to remove '{removeResult.TaskName}'.[/]");
                }
                else
                {
                    // Prints one line per task the service reports. If it reports none, nothing
                    // follows the heading.
                    var removeAllResult = await schedulerService.RemoveAllTasksAsync();
                    foreach (var r in removeAllResult)
                        AnsiConsole.MarkupLine(r.Success
                            ? $"[green]✓ Removed '{r.TaskName}'.[/]"
                            : $"[red]✗ Failed to remove '{r.TaskName}'.[/]");
                }

                break;
            }
        }

        // This is reached after every install, list or remove that did not return early, including
        // a failed remove. An unrecognised action also ends here.
        return 0;
    }
    /// <summary>
    /// Returns a process exit code. The action is the first argument not starting with '-',
    /// lowercased. When there is none, it falls back to "help", which matches no case and so prints
    /// usage. Skip(1) drops args[0], which is the action word whenever it comes first, so each
    /// sub-command sees only its own arguments.
    /// </summary>
    private static async Task<int> RunSchemaAsync(IServiceProvider services, string[] args)
    {
        var action = args.FirstOrDefault(a => !a.StartsWith('-'))?.ToLowerInvariant() ?? "help";

        switch (action)
        {
            case "init":
                return await SchemaInitAsync(services, args.Skip(1).ToArray());
            case "compare":
                return await SchemaCompareAsync(services, args.Skip(1).ToArray());
            case "migrate":
                return await SchemaMigrateAsync(services, args.Skip(1).ToArray());
            case "status":
                return await SchemaStatusAsync(services, args.Skip(1).ToArray());
            case "record":
                return await SchemaRecordAsync(services, args.Skip(1).ToArray());
            case "apply":
                return await SchemaApplyAsync(services, args.Skip(1).ToArray());
            case "update":
                return await SchemaUpdateAsync(services, args.Skip(1).ToArray());
            case "absorb":
                return await SchemaAbsorbAsync(services, args.Skip(1).ToArray());
            case "manifest":
                // The only sub-command called without the service provider.
                return await SchemaManifestAsync(args.Skip(1).ToArray());
            // An unknown action and a missing one both land here, print the usage text and exit 0.
            default:
                // In Spectre markup a doubled "[[" or "]]" prints one literal bracket. The option
                // placeholders therefore appear as [options], [db|all] and so on, not as style
                // tags.
                AnsiConsole.MarkupLine("[bold]Usage: dalrofen-dba schema <update|compare|status|migrate|apply|absorb|manifest|record|init> [[options]][/]");
                AnsiConsole.MarkupLine("  [cyan]update[/]    Bring the databases up to the reference — the everyday command");
                AnsiConsole.MarkupLine("  [grey]            update [[db|all]] [[--db a,b]] [[--services a,b|none]] [[--disconnect]] [[--execute]][/]");
                AnsiConsole.MarkupLine("  [grey]            without --execute: reads the live databases and says what would change[/]");
                AnsiConsole.MarkupLine("  [grey]            with --execute (asks once): backup → maintenance window → stop Telvonex services[/]");
                AnsiConsole.MarkupLine("  [grey]            → load each database offline → re-check → start services → close window[/]");
                AnsiConsole.MarkupLine("  [grey]            refuses, changing nothing, if a change needs a dump and reload (type, EXTENT)[/]");
                AnsiConsole.MarkupLine("  [grey]            --services: default stops Telvonex Sync, DalrofenSync, Mtume and the gRPC bridge[/]");
                AnsiConsole.MarkupLine("  [grey]            --if-requested: act only on an 'Update tonight' request from the bridge's Schema[/]");
                AnsiConsole.MarkupLine("  [grey]            page (what the nightly schema-update task runs: schedule install --type schema-update)[/]");
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine("[bold]Expert commands[/] [grey](what update runs for you, step by step):[/]");
                AnsiConsole.MarkupLine("  [cyan]init[/]      Write the SchemaVersion tracking table .df (apply creates it anyway)");
                AnsiConsole.MarkupLine("  [cyan]compare[/]   Compare reference schema vs live database");
                AnsiConsole.MarkupLine("  [cyan]migrate[/]   Generate migration artifacts (apply.df, warnings.txt)");
                AnsiConsole.MarkupLine("  [cyan]absorb[/]    Fold a donor schema INTO the reference (consolidation)");
                AnsiConsole.MarkupLine("  [grey]            absorb <file.df|dir> [[--db a,b]] [[--version v6-multicurrency]] [[--target dir]] [[--execute]][/]");
                AnsiConsole.MarkupLine("  [grey]            takes new tables/fields/indexes and widenings; refuses type conflicts[/]");
                AnsiConsole.MarkupLine("  [grey]            and never absorbs DROP/RENAME INDEX — edits the reference, so preview first[/]");
                AnsiConsole.MarkupLine("  [cyan]manifest[/]  Refresh the reference manifest after a hand-edited .df (counts, hashes, revision)");
                AnsiConsole.MarkupLine("  [grey]            manifest [[--version v]] [[--target dir]] [[--execute]] — the reference lives in PS-Dalrofen-V2:[/]");
                AnsiConsole.MarkupLine("  [grey]            --target is a checkout of it (or its db/schema); absorb does this itself[/]");
                AnsiConsole.MarkupLine("  [grey]Add --live to extract schema from running DBs instead of static .df files[/]");
                AnsiConsole.MarkupLine("  [grey]compare/migrate also take [[--db a,b]] to scope extraction and comparison[/]");
                AnsiConsole.MarkupLine("  [cyan]status[/]    Show schema version status per database");
                AnsiConsole.MarkupLine("  [cyan]record[/]    Record an applied version by hand — on this host and stamped in the database");
                AnsiConsole.MarkupLine("  [cyan]apply[/]     Apply migration artifacts to databases (loads apply.df)");
                AnsiConsole.MarkupLine("  [grey]            apply [[db|all]] [[--db a,b]] [[--tables t1,t2]] [[--version v6-multicurrency]] [[--execute]][/]");
                AnsiConsole.MarkupLine("  [grey]            --db selects one or more databases (comma-separated); default all[/]");
                AnsiConsole.MarkupLine("  [grey]            --tables loads only those tables out of each apply.df; default all tables[/]");
                AnsiConsole.MarkupLine("  [grey]            --refresh re-diffs against the live schema first (avoids loading a stale file)[/]");
                AnsiConsole.MarkupLine("  [grey]            --force re-applies a version already recorded as applied[/]");
                AnsiConsole.MarkupLine("  [grey]            --offline backs up, stops the brokers, loads single-user, starts them again[/]");
                AnsiConsole.MarkupLine("  [grey]            (the online load waits on a schema lock every connected user holds — use[/]");
                AnsiConsole.MarkupLine("  [grey]            --offline when users are on; ~1 min downtime per database, DB host only)[/]");
                AnsiConsole.MarkupLine("  [grey]            --disconnect with --offline: also cut off sessions mid-transaction (rolled back)[/]");
                AnsiConsole.MarkupLine("  [grey]            --skip-backup with --offline: skip the fresh backup that otherwise comes first[/]");
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine("[bold]Bringing a database up to the current version:[/]");
                // The two-step sequence shows update without --execute first, so what would change
                // is seen before anything is loaded.
                AnsiConsole.MarkupLine("  [grey]1.[/] [cyan]schema update[/] — read what would change (brokers up, DB password set)");
                AnsiConsole.MarkupLine("  [grey]2.[/] [cyan]schema update --execute[/] — on the DB host, elevated, at a quiet time; ends with the re-check");
                AnsiConsole.MarkupLine("  [grey]If it stops part-way, the window stays open: fix what it names, then [cyan]maintenance end --execute[/].[/]");
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine("[grey]'status' shows Generated and Applied separately — a 'pending' row means an apply.df[/]");
                AnsiConsole.MarkupLine("[grey]exists that the database has not received. Objects already present are skipped, not[/]");
                AnsiConsole.MarkupLine("[grey]errors. Still verify with 'compare --live' — it reads the database, not the record.[/]");
                AnsiConsole.MarkupLine("[grey]If the extraction Method column says 'singleuser-ro', the comparison is read from the[/]");
                AnsiConsole.MarkupLine("[grey]on-disk image and may be stale — make cluster.host match how the brokers were started.[/]");
                return 0;
        }
    }
}
