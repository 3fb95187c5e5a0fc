using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Infrastructure.Backup;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Infrastructure.Schema;
using Telvonex.Dalrofen.Dba.Schema;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli;

partial class Program
{
    // ===================================================================
    // Schema commands
    // ===================================================================

    /// <summary>
    /// Applies a <c>.df</c> schema file to one or many databases in the cluster.
    ///
    /// <code>
    ///   dalrofen-dba schema apply                                       # every database
    ///   dalrofen-dba schema apply --db crm_treasury --execute
    ///   dalrofen-dba schema apply --db crm_metales,crm_treasury,crm_ags --execute
    ///   dalrofen-dba schema apply --db crm_treasury --tables cuenta_salida,traspaso_fondos --execute
    /// </code>
    /// </summary>
    static async Task<int> SchemaApplyAsync(IServiceProvider services, string[] args)
    {
        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (env is null) return 1;

        // The load needs credentials — an ABL utility logs in over the network.
        var creds = await CommandHelpers.RequireCredentialsAsync(services, command: "schema apply");
        if (creds is null) return 1;

        var dryRun = CommandHelpers.IsDryRun(args);

        var version = CommandHelpers.ParseFlag(args, "--version", "-v") ?? "v6-multicurrency";
        var cluster = CommandHelpers.ResolveCluster(services);

        // --db takes a comma-separated list. A bare first non-flag argument is
        // accepted as well, for `schema apply crm_treasury`. Neither means
        // "every database in the cluster."
        var dbArg = CommandHelpers.ParseFlag(args, "--db", "-d");
        // The --version and --tables values are excluded, so "--version v7 crm_ags" does not take
        // "v7" as the database. The bare name is only used when --db is absent.
        var tablesValue = CommandHelpers.ParseFlag(args, "--tables", "-t");
        var bare = args.FirstOrDefault(a =>
            !a.StartsWith('-') &&
            a != "--live" && a != "-l" && a != version && a != tablesValue &&
            a != "--execute" && a != "-x" && a != "--apply");

        string[] dbs;
        // --db wins over a bare name. A bare "all", like no name at all, means every database in
        // cluster start-up order. Names are lower-cased to match the migrations folders.
        if (!string.IsNullOrWhiteSpace(dbArg))
            dbs = SplitList(dbArg).Select(d => d.ToLowerInvariant()).ToArray();
        else if (!string.IsNullOrWhiteSpace(bare) && bare != "all")
            dbs = [bare.ToLowerInvariant()];
        else
            dbs = cluster.StartupOrder().Select(d => d.Name).ToArray();   // every db

        // --tables picks specific tables out of the (possibly cumulative) apply.df.
        var selectedTables = string.IsNullOrWhiteSpace(tablesValue)
            ? Array.Empty<string>()
            : SplitList(tablesValue);

        // Track which versions are applied — skip ones that are already there.
        var tracker = services.GetRequiredService<SchemaVersionTracker>();

        var force = args.Any(a => a == "--force");
        var offline = args.Any(a => a == "--offline");
        var disconnect = args.Any(a => a == "--disconnect");
        var skipBackup = args.Any(a => a == "--skip-backup");

        // This host check runs before the backup gate and any file work. A machine without the
        // data path fails at once, not after planning.
        if (offline)
        {
            // Offline takes brokers down and loads single-user. It must run on
            // the Dalrofen database host itself, where the dictionary files are.
            if (!Directory.Exists(env.DbDataPath))
            {
                AnsiConsole.MarkupLine("[red]✗ 'schema apply --offline' must run on the Dalrofen database host.[/]");
                AnsiConsole.MarkupLine($"[grey]It stops and starts brokers and loads single-user against the database files, and this machine has none at [yellow]{Markup.Escape(env.DbDataPath)}[/].[/]");
                return 1;
            }
        }

        // Back up every database about to change before an online load.
        // Offline takes its own backup inside the offline run, so the gate
        // is passed over there.
        if (!dryRun && !offline
            && await BackupGate.CheckAsync(services, "schema", "apply", dbs, args) == BackupGate.Outcome.Stop)
            return 1;

        if (args.Any(a => a == "--refresh"))
        {
            // With --refresh, the live diff runs only under --execute. A false result stops the
            // command before any plan is built.
            if (!await RefreshMigrationAsync(services, env, args, version, dbs, execute: !dryRun))
                return 1;
            // Dry-run: the preview below reads the apply.df that is on disk, so
            // report what is there now rather than pretending the live diff the
            // user asked for already happened.
        }

        var migrationsDir = Path.Combine(env.WorkRoot, "migrations");
        var plans = new List<SchemaApplyPlan>();

        foreach (var db in dbs)
        {
            var applyPath = Path.Combine(migrationsDir, db, "apply.df");
            if (!File.Exists(applyPath))
            {
                plans.Add(new SchemaApplyPlan(db, applyPath, HasFile: false, Matched: null, NotFound: null, Skip: false, Freshness: default, Checksum: ""));
                continue;
            }

            var checksum = ComputeChecksum(applyPath);
            var freshness = await tracker.CheckFreshnessAsync(db, version, checksum);
            // --force re-applies regardless — but it must say it re-applied, and it
            // must never mistake "applied once" for "applied the way apply.df is now".
            var skip = !force && freshness switch
            {
                ApplyFreshness.Current => true,     // this exact file is already in
                ApplyFreshness.Changed => false,    // load the difference — the whole point
                ApplyFreshness.Untracked => false,
                ApplyFreshness.ContentUnknown => false,
                _ => throw new InvalidOperationException($"Unknown apply freshness: {freshness}"),
            };

            if (selectedTables.Length == 0)
            {
                plans.Add(new SchemaApplyPlan(db, applyPath, HasFile: true, Matched: null, NotFound: null, Skip: skip, Freshness: freshness, Checksum: checksum));
                continue;
            }

            // The skip decision is made before the table filter, so an already-current database is
            // never filtered and never writes a scoped file.
            if (skip)
                plans.Add(new SchemaApplyPlan(db, applyPath, HasFile: true, Matched: null, NotFound: null, Skip: true, Freshness: freshness, Checksum: checksum));
            else
            {
                var filtered = DfTableFilter.Filter(await File.ReadAllTextAsync(applyPath), selectedTables);
                // When none of the requested tables are found, the plan is marked Skip with a
                // freshness that may not be Current. That puts it in "skipped" but not "done",
                // which is what later selects the "none of the requested tables" message.
                if (filtered.Matched.Count == 0)
                {
                    plans.Add(new SchemaApplyPlan(db, applyPath, HasFile: true, Matched: filtered.Matched, NotFound: filtered.NotFound, Skip: true, Freshness: freshness, Checksum: checksum));
                    continue;
                }

                // The filtered .df goes to a per-database temp folder and the plan points at it.
                // The checksum stored on the plan is still the one for the full apply.df on disk.
                var filterDir = Path.Combine(Path.GetTempPath(), ObservabilityProduct, "schema-apply-filtered", db);
                Directory.CreateDirectory(filterDir);
                var scopedPath = Path.Combine(filterDir, "apply.df");
                await File.WriteAllTextAsync(scopedPath, filtered.Content);
                plans.Add(new SchemaApplyPlan(db, scopedPath, HasFile: true, Matched: filtered.Matched, NotFound: filtered.NotFound, Skip: false, Freshness: freshness, Checksum: checksum));
            }
        }

        // Three different headings, and they must not be collapsed into one: a
        // database whose apply.df is missing, one whose requested tables are not
        // in its apply.df, and one that is plainly already done. And when
        // the version IS current, do not dump a per-database list — say the count
        // once and leave --force as the one thing worth knowing.
        var missing = plans.Where(p => !p.HasFile).ToList();
        var ready = plans.Where(p => p.HasFile && !p.Skip).ToList();
        var skipped = plans.Where(p => p.HasFile && p.Skip).ToList();
        var done = skipped.Where(s => s.Freshness == ApplyFreshness.Current).ToList();

        // When nothing is ready, the command never reaches the backup-free dry-run preview or the
        // prompt.
        if (ready.Count == 0)
        {
            // Success is reported only when every skipped database is Current. With 3 skipped and
            // 3 done it returns 0; with 3 skipped and 2 done it falls through to the table or
            // missing-file errors.
            if (done.Count == skipped.Count && done.Count > 0)
            {
                AnsiConsole.MarkupLine($"[green]✓ Version '{version}' is already applied to {done.Count} database(s): {string.Join(", ", done.Select(r => r.Db))}[/]");
                AnsiConsole.MarkupLine("[grey]Nothing to load. Use --force to re-apply anyway, or --refresh to re-diff against the live schema.[/]");
                return 0;
            }
            // This is checked before the missing-file message, so a table miss with existing
            // apply.df files reports the table names rather than "no apply.df".
            if (selectedTables.Length > 0 && skipped.Count > 0)
            {
                AnsiConsole.MarkupLine($"[red]None of the requested table(s) were found: {Markup.Escape(string.Join(", ", selectedTables))}[/]");
                AnsiConsole.MarkupLine("[grey]Run 'dalrofen-dba schema migrate v6-multicurrency' to (re)generate apply.df, or check the table names.[/]");
                return 1;
            }
            AnsiConsole.MarkupLine($"[red]No apply.df files found in {Markup.Escape(migrationsDir)}[/]");
            AnsiConsole.MarkupLine("[grey]Run 'dalrofen-dba schema migrate v6-multicurrency' first to generate them.[/]");
            return 1;
        }

        if (missing.Count > 0)
            AnsiConsole.MarkupLine($"[yellow]⚠ {missing.Count} database(s) have no apply.df: {string.Join(", ", missing.Select(m => m.Db))}[/]");

        // Why each skipped database passes over. "Changed since" and "applied,
        // content not captured" both claim 'already applied' — the
        // verbs must say which state they are in, and --force must read as a
        // deliberate re-apply, not a repair the flag cannot perform.
        foreach (var s in skipped)
        {
            // Only a Current skip is green. Other skips are yellow because the database state is
            // not confirmed to match apply.df.
            var tone = s.Freshness == ApplyFreshness.Current ? "green" : "yellow";
            var mark = s.Freshness == ApplyFreshness.Current ? "✓" : "⚠";
            AnsiConsole.MarkupLine($"[{tone}]{mark} {s.Db}: {s.SkipReason} — skipped.[/]");
        }

        foreach (var changed in ready.Where(p => p.Freshness == ApplyFreshness.Changed))
            AnsiConsole.MarkupLine($"[yellow]⚠ {changed.Db}: apply.df has changed since version '{version}' was applied — loading the difference.[/]");

        if (dryRun)
        {
            AnsiConsole.Write(new Rule("[bold yellow]Schema Apply — Dry Run[/]").RuleStyle("yellow"));
            CommandHelpers.ShowDryRunBanner("schema apply " + version + (selectedTables.Length > 0 ? " --tables " + string.Join(",", selectedTables) : ""));

            AnsiConsole.MarkupLine("[bold yellow]Would load:[/]");
            AnsiConsole.WriteLine();
            foreach (var plan in ready)
            {
                var fileInfo = new FileInfo(plan.ApplyPath);
                // A name from --db that is not in the cluster still previews, just without a port.
                var dbInst = cluster.Databases.GetValueOrDefault(plan.Db);
                var portSuffix = dbInst is not null ? $":{dbInst.FourGLPort}" : "";
                // Matched is non-null here whenever tables were selected, because a ready plan
                // with a selection always comes from the filtered branch.
                var selectionLine = selectedTables.Length > 0
                    ? $"    tables: [cyan]{Markup.Escape(string.Join(", ", plan.Matched!))}[/]"
                    : "    [grey](all tables in apply.df)[/]";
                AnsiConsole.MarkupLine($"  [cyan]{plan.Db}[/]  ← {Markup.Escape(plan.ApplyPath)} ({CommandHelpers.FormatBytes(fileInfo.Length)})  via broker{portSuffix}");
                AnsiConsole.MarkupLine(selectionLine);
                if (plan.Freshness == ApplyFreshness.Changed)
                    AnsiConsole.MarkupLine($"    [yellow]changed since '{version}' was applied — would load the difference[/]");
                if (plan.Freshness == ApplyFreshness.Current)
                    AnsiConsole.MarkupLine($"    [yellow]already applied — would re-apply because --force was given[/]");
                foreach (var notFoundTable in plan.NotFound ?? [])
                    AnsiConsole.MarkupLine($"    [yellow]⚠ table not in apply.df: {Markup.Escape(notFoundTable)}[/]");
            }
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine($"[yellow]Would apply to {ready.Count} database(s)[/]");
            if (done.Count > 0)
                AnsiConsole.MarkupLine($"[grey]{done.Count} database(s) already up to date — skipped.[/]");

            if (offline)
            {
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine("[bold yellow]Offline — for each database, in turn:[/]");
                AnsiConsole.MarkupLine("  [grey]1.[/] list connected sessions" + (disconnect ? " [grey](sessions in a transaction are disconnected and rolled back — --disconnect)[/]" : " [grey](a database with sessions in a transaction is skipped; --disconnect overrides)[/]"));
                AnsiConsole.MarkupLine("  [grey]2.[/] " + (skipBackup ? "[yellow]no backup (--skip-backup)[/]" : "online backup (probkup) of every database about to change, before anything stops"));
                AnsiConsole.MarkupLine("  [grey]3.[/] stop the brokers — every user is disconnected");
                AnsiConsole.MarkupLine("  [grey]4.[/] load apply.df single-user; stamp the version");
                AnsiConsole.MarkupLine("  [grey]5.[/] start the brokers again — always, even when the load fails");
                AnsiConsole.MarkupLine("[grey]Downtime per database: a broker stop, the load, a broker start — about a minute for an additive .df.[/]");
            }

            AnsiConsole.MarkupLine("[grey]Add --execute to load the .df files into the databases.[/]");
            return 0;
        }

        // ---- Apply ----
        AnsiConsole.Write(new Rule(offline ? "[bold cyan]Schema Apply — Offline[/]" : "[bold cyan]Schema Apply[/]").RuleStyle("grey"));
        AnsiConsole.MarkupLine(offline
            ? "[yellow]⚠ This will back up, STOP the brokers (disconnecting every user), load ADD TABLE/FIELD/INDEX statements single-user, and start the brokers again.[/]"
            : "[yellow]⚠ This will load ADD TABLE/FIELD/INDEX statements into live databases.[/]");
        AnsiConsole.WriteLine();

        // --force also answers the confirmation prompt, so a forced re-apply never stops to ask.
        var assumeYes = args.Any(a => a == "--yes" || a == "-y") || force;
        if (!assumeYes && !AnsiConsole.Confirm(
                offline
                    ? $"Take {ready.Count} database(s) offline to apply schema version '{version}'?"
                    : $"Apply schema version '{version}' to {ready.Count} database(s)?", defaultValue: false))
            return 0;

        // One resolution — the same user, password and 4GL client for every database.
        var (applyUser, applyPassword) = await services
            .GetRequiredService<CredentialResolver>()
            .ResolveAsync();

        var results = new List<(string Db, bool Success, string Detail)>();

        if (offline)
        {
            var offlineApply = new OfflineSchemaApply(
                OfflineSchemaApplyLive.Create(
                    env, cluster, services.GetRequiredService<OeProcessManager>(), services.GetRequiredService<BackupService>(),
                    applyUser, applyPassword),
                progress: msg => AnsiConsole.MarkupLine("[grey]" + Markup.Escape(msg) + "[/]"));

            // Every database in the offline run reuses the one resolved user and password, and
            // each request carries --disconnect.
            var requests = ready.Select(p => new OfflineSchemaApply.Request(
                p.Db, p.ApplyPath, version,
                ComputeChecksum(p.ApplyPath),
                $"dalrofen-dba offline {Environment.UserName}@{Environment.MachineName}",
                DisconnectActive: disconnect)).ToList();

            var outcomes = await offlineApply.RunAsync(requests, skipBackup);

            var anyDown = false;
            foreach (var o in outcomes)
            {
                AnsiConsole.MarkupLine($"[cyan]{o.Db}[/]");
                foreach (var step in o.Steps)
                    AnsiConsole.MarkupLine($"  {(step.Ok ? "[green]✓[/]" : "[red]✗[/]")} {step.Name} — {Markup.Escape(step.Detail)}");

                // The version is recorded in the tracker only for databases whose offline load
                // succeeded. A database with brokers down still gets its result row.
                if (o.Applied)
                    await tracker.RecordAsync(o.Db, version,
                        ComputeChecksum(ready.First(p => p.Db == o.Db).ApplyPath));
                if (!o.BrokersUp) anyDown = true;

                var tables = selectedTables.Length > 0 ? $" ({ready.First(p => p.Db == o.Db).Matched!.Count} table(s))" : "";
                // This assumes Summary starts with the database name plus a two-character
                // separator. For "crm_ags: backup failed", it strips the first 9 characters and
                // leaves "backup failed".
                results.Add((o.Db, o.Applied, o.Applied ? $"version {version}{tables}, offline" : o.Summary.Substring(o.Db.Length + 2)));
            }

            // A failed backup step means the run stopped before any broker was stopped, so the
            // hint points to --skip-backup, not a restart.
            if (outcomes.Any(o => o.Steps.Any(s => s.Name == "Backup" && !s.Ok)))
            {
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine("[grey]Nothing was stopped — the fresh backup must succeed first. Fix the cause above; if a current verified backup already exists elsewhere, [cyan]--skip-backup[/] is the explicit way past it.[/]");
            }
            // This is shown after all outcomes, so a database left down is flagged even when
            // others applied.
            if (anyDown)
            {
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine("[bold red]⚠ At least one database's brokers did not come back up. Run 'dalrofen-dba start --execute' now and check 'status'.[/]");
            }
        }
        else foreach (var plan in ready)
        {
            AnsiConsole.MarkupLine($"[cyan]Applying {plan.Db}...[/]");
            var (success, output) = await ApplyDfAsync(
                cluster, plan.Db, env, applyUser, applyPassword, plan.ApplyPath);
            // On failure this stays empty, and nothing is recorded or stamped for that database.
            string checksum = success ? ComputeChecksum(plan.ApplyPath) : "";
            var tables = selectedTables.Length > 0 ? $" ({plan.Matched!.Count} table(s))" : "";
            var outputNote = success && output.Length > 0 ? $" [grey]— {Markup.Escape(output)}[/]" : "";

            if (success)
            {
                await tracker.RecordAsync(plan.Db, version, checksum);

                // Record the version in the database itself as well; a failed
                // stamp is reported, not hidden.
                var dbInst = cluster.Databases[plan.Db];
                // The stamp runs only after the tracker record succeeds. A stamp failure is added
                // to the success line and does not turn the result into a failure.
                var (stamped, stampOut) = await SchemaVersionStamp.RecordAsync(
                    TargetFor(env, plan.Db, dbInst.FourGLPort, applyUser, applyPassword),
                    version, checksum,
                    $"dalrofen-dba {Environment.UserName}@{Environment.MachineName}");

                var stampNote = stamped ? "" : $" [yellow]— not stamped in DB: {Markup.Escape(stampOut)}[/]";
                AnsiConsole.MarkupLine($"  [green]✓ {plan.Db} — version '{version}' recorded{tables}[/]{outputNote}{stampNote}");
            }
            else
            {
                AnsiConsole.MarkupLine($"  [red]✗ {plan.Db} — apply failed: {Markup.Escape(output)}[/]");
            }

            // The detail for a successful load appends any output from the load; a failure shows
            // the raw output.
            results.Add((plan.Db, success, success ? $"version {version}{tables}" + (output.Length > 0 ? ", " + output : "") : output));
        }

        AnsiConsole.WriteLine();
        var applyTable = new Table()
            .AddColumn("Database")
            .AddColumn("Status");
        foreach (var (db, ok, detail) in results)
            applyTable.AddRow(db, ok ? $"[green]✓ {Markup.Escape(detail)}[/]" : $"[red]✗ {Markup.Escape(detail)}[/]");
        AnsiConsole.Write(applyTable);

        var appliedOk = results.Count(r => r.Success);
        AnsiConsole.MarkupLine($"[bold]{appliedOk}/{results.Count} database(s) applied successfully[/]");

        // Exit 0 only when every attempted database succeeded. Skipped and missing databases are
        // not counted in results, so they do not fail the run.
        return appliedOk == results.Count ? 0 : 1;
    }

    /// <summary>
    /// A target for the schema-version stamp (<see cref="SchemaVersionStamp" />):
    /// the database's own files and, on the runtime server, its data root.
    /// </summary>
    static OpenEdgeTarget TargetFor(DalrofenEnvironment env, string dbName, int port, string user, string password)
    {
        // Both the client host choice and the stamp target use the database's folder under the
        // data root.
        var dbPath = Path.Combine(env.DbDataPath, dbName);
        return new OpenEdgeTarget(env.DlcPath, dbName, ClientHost.Resolve(dbPath), port, user, password, dbPath);
    }
}
