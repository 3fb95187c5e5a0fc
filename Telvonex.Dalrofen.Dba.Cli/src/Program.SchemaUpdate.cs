/*
 * Runs the schema update command: it checks elevation, resolves the environment, credentials and
 * target databases, then compares the versioned reference schema with the live schema of each
 * selected database. From that comparison it builds a plan and either reports it, refuses
 * manual-only differences, only stamps a revision when nothing structural differs, or runs a full
 * update through SchemaUpdate. SchemaUpdate is wired to ports under a maintenance window, and a
 * SchemaUpdateRun object carries the shared values those port callbacks need. Several branches
 * also set _updateSummary, and the method returns 0 or 1 as the process exit code.
 */
using System.Diagnostics.CodeAnalysis;
using Telvonex.Observability;
using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure;
using Telvonex.Dalrofen.Dba.Infrastructure.Backup;
using Telvonex.Dalrofen.Dba.Infrastructure.Maintenance;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Infrastructure.Schema;
using Telvonex.Dalrofen.Dba.Schema;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli;

internal partial class Program
{
    /// <summary>
    /// Returns 0 for a finished update, an up-to-date site, a preview, or an interactive cancel;
    /// returns 1 for any refusal or failure. Every refusal before step 9 exits without stopping
    /// services or writing files.
    /// </summary>
    private static async Task<int> SchemaUpdateCoreAsync(IServiceProvider services, string[] args)
    {
        // The dry-run flag is read first because it decides whether elevation is demanded at all.
        var dryRun = CommandHelpers.IsDryRun(args);

        // An update stops services and takes the site down, so it must run elevated.
        // A dry run changes nothing and runs unelevated.
        if (!dryRun)
        {
            // A non-null value from EnsureElevated is an exit code to return as-is; null means the
            // process may continue.
            var elevationExit = CommandHelpers.EnsureElevated("schema update");
            if (elevationExit is not null) return elevationExit.Value;
        }

        // 1. Environment.
        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        // A null environment ends the command with 1 before anything is read from the databases.
        if (env is null) return 1;

        // A null result here ends the command with 1 before any schema is loaded.
        var schemaCreds = await CommandHelpers.RequireCredentialsAsync(services, null, "schema update", true);
        if (schemaCreds is null) return 1;

        // Without --version or -v, the reference set named v6-multicurrency is used for both the
        // schema load and the revision lookup.
        var version = CommandHelpers.ParseFlag(args, "--version", "-v") ?? "v6-multicurrency";
        var cluster = CommandHelpers.ResolveCluster(services);

        // 2. Which databases: the --db list, one named database, or every configured
        //    database (the default, or "all").
        var dbArg = CommandHelpers.ParseFlag(args, "--db", "-d");
        // The flag names passed here are this command's own flags, so FirstPositional can tell
        // them apart from a bare database name.
        var positional = CommandHelpers.FirstPositional(args,
            ["--db", "-d", "--version", "-v", "--services"]);

        // --db wins over a positional name, and a positional name wins over the configured list;
        // the positional word all (any case) also selects the configured list.
        string[] dbs;
        if (!string.IsNullOrWhiteSpace(dbArg))
        {
            // Explicit names are lowercased, so for example if SplitList yields Main and Audit,
            // the selection becomes main and audit.
            dbs = SplitList(dbArg).Select(d => d.ToLowerInvariant()).ToArray();
        }
        else if (!string.IsNullOrWhiteSpace(positional) &&
                 !positional.Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            dbs = [positional.ToLowerInvariant()];
        }
        else
        {
            // The default selection keeps the cluster's startup order and the names exactly as
            // configured.
            dbs = cluster.StartupOrder().Select(d => d.Name).ToArray();
        }

        // Names are checked with the Databases dictionary's own comparer, and all unknown names
        // are reported together before exiting with 1.
        var unknown = dbs.Where(d => !cluster.Databases.ContainsKey(d)).ToList();
        if (unknown.Count > 0)
        {
            AnsiConsole.MarkupLine($"[red]✗ Not a database on this site: {string.Join(", ", unknown).EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine($"[grey]Configured: {string.Join(", ", cluster.StartupOrder().Select(d => d.Name)).EscapeMarkup()}[/]");
            return 1;
        }

        // The services to stop and restart come from --services; "none" stops none.
        var svcArg = CommandHelpers.ParseFlag(args, "--services");
        // No --services means the default connected-service list, none means stop nothing, and any
        // other value is split into names.
        var serviceNames = svcArg is null
            ? DalrofenConnectedServices.Default.ToArray()
            : svcArg.Equals("none", StringComparison.OrdinalIgnoreCase)
                ? Array.Empty<string>()
                : SplitList(svcArg);
        // Only the exact spelling --disconnect turns this on; without it the later step text says
        // a busy database is skipped.
        var disconnect = args.Any(a => a == "--disconnect");

        // The yellow preview title marks a dry run, so output that changes nothing is easy to tell
        // apart.
        AnsiConsole.Write(new Rule(dryRun ? "[bold yellow]Schema Update — Preview[/]" : "[bold cyan]Schema Update[/]").RuleStyle(dryRun ? "yellow" : "grey"));

        // 3. Only one update at a time.
        var existing = MaintenanceWindowStore.Read();
        // A stale window marker does not block the update; it is kept in existing and handed to
        // the run. A live window blocks even a dry run.
        if (existing is not null && !MaintenanceWindowStore.IsStale(existing))
        {
            AnsiConsole.MarkupLine($"[red]✗ A maintenance window is already open[/] — {existing.Reason.EscapeMarkup()} by {existing.Owner.EscapeMarkup()} until {existing.ExpiresUtc.ToLocalTime():yyyy-MM-dd HH:mm}.");
            AnsiConsole.MarkupLine("[grey]Nothing was changed. Finish it with 'dalrofen-dba maintenance end --execute', then run the update again.[/]");
            return 1;
        }

        // 4. Reference and live schemas.
        var loader = services.GetRequiredService<SchemaLoader>();
        // The reference is loaded per database name for the chosen version; it is filtered to the
        // selection after the coverage check below.
        var reference = await loader.LoadAsync(version);

        // Every selected database must appear in both the live refresh and the reference.
        // A database missing from the live side would compare as "every table is missing",
        // so refuse instead.
        var live = await LoadLiveSchemaAsync(services, env, ["--live", "--db", string.Join(",", dbs)]);
        // Both lists are computed before either is reported, so one run shows every missing
        // database on both sides.
        var droppedFromRefresh = MigrationRefreshScope.MissingSelectedDatabases(dbs, live.Keys);
        var droppedFromReference = MigrationRefreshScope.MissingSelectedDatabases(
            dbs, reference.Keys);
        if (droppedFromRefresh.Count > 0 || droppedFromReference.Count > 0)
        {
            if (droppedFromRefresh.Count > 0)
                AnsiConsole.MarkupLine(
                    $"[red]✗ Could not read the live schema for: {string.Join(", ", droppedFromRefresh).EscapeMarkup()}.[/] " +
                    "[grey]Start the databases ([cyan]dalrofen-dba start --execute[/]) and run the update again.[/]");
            if (droppedFromReference.Count > 0)
                AnsiConsole.MarkupLine(
                    $"[red]✗ The reference has no database named: {string.Join(", ", droppedFromReference).EscapeMarkup()}.[/]");
            AnsiConsole.MarkupLine("[grey]Nothing was changed.[/]");
            return 1;
        }

        // Both sides are cut down to the selected databases with case-insensitive keys, so the
        // comparer and plan never see unselected ones.
        reference = reference
            .Where(kv => dbs.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        live = live
            .Where(kv => dbs.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);

        // The comparison drives both the printed plan and, later, the apply.df files written in
        // step 8.
        var comparison = new SchemaComparer().Compare(reference, live);
        var plan = SchemaUpdatePlan.Build(comparison, dbs);

        // The current reference revision is what every database is stamped with, either in step 6
        // or through the StampRevision port.
        var revision = await ReferenceRevision.CurrentAsync(version);

        // Each live database's revision stamp, read before anything runs, so the report
        // can say whether a database without structural differences still needs stamping.
        var (stampUser, stampPassword) = await services
            .GetRequiredService<CredentialResolver>().ResolveAsync();
        // Keys are case-insensitive to match the filtered dictionaries above, so the later lookup
        // by plan database name finds the entry.
        var revisionOf = new Dictionary<string, RevisionStatus>(StringComparer.OrdinalIgnoreCase);
        foreach (var db in dbs)
        {
            // Each stamp is read over the database's FourGL port from the cluster configuration.
            var target = TargetFor(env, db, cluster.Databases[db].FourGLPort,
                                   stampUser, stampPassword);
            var read = await SchemaVersionStamp.ReadAsync(target);
            // A failed read becomes Unverifiable with the error in its text; per step 6 such
            // databases are never stamped.
            revisionOf[db] = read.Error is null
                ? revision.StatusOf(db, read.Entries)
                : new RevisionStatus(RevisionState.Unverifiable, null, "stamp unreadable: " + read.Error);
        }

        // Per-database apply.df files are written under this folder and looked up again when
        // building requests.
        var migrationsDir = Path.Combine(env.WorkRoot, "migrations");
        // For example, user ops on machine DB01 gives dalrofen-dba update ops@DB01.
        var appliedBy = $"dalrofen-dba update {Environment.UserName}@{Environment.MachineName}";

        // A second resolve supplies the credentials the offline apply and the run object use; the
        // stamp credentials above stay separate.
        var (user, password) = await services.GetRequiredService<CredentialResolver>().ResolveAsync();
        // The offline ports are built even for a preview; they are only used once the update
        // actually runs.
        var offlinePorts = OfflineSchemaApplyLive.Create(
            env, cluster,
            services.GetRequiredService<OeProcessManager>(),
            services.GetRequiredService<BackupService>(),
            user, password);
        // The lease is created inside OpenWindow so that RecordServices can reach it afterwards.
        var run = new SchemaUpdateRun
        {
            revisionOf = revisionOf, migrationsDir = migrationsDir, version = version, appliedBy = appliedBy,
            disconnect = disconnect, existing = existing, offlinePorts = offlinePorts, services = services,
            env = env, reference = reference, cluster = cluster, revision = revision, user = user, password = password,
        };

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine($"[bold]Compared with the reference ({revision.ToString().EscapeMarkup()}):[/]");
        // Databases with work or manual differences list each change; the others show their
        // revision state instead.
        foreach (var dbp in plan.Databases)
        {
            if (dbp.HasWork || dbp.HasManual)
            {
                AnsiConsole.MarkupLine($"  [cyan]{dbp.Db}[/]");
                foreach (var c in dbp.Changes)
                    AnsiConsole.MarkupLine($"      {c.ToString().EscapeMarkup()}");
                foreach (var m in dbp.Manual)
                    AnsiConsole.MarkupLine($"      [red]{SchemaUpdatePlan.DescribeManual(m).EscapeMarkup()}[/]");
            }
            else
            {
                var status = revisionOf[dbp.Db];
                AnsiConsole.MarkupLine(status.State == RevisionState.Current
                    ? $"  [green]✓[/] [cyan]{dbp.Db}[/] — up to date · {status.Text.EscapeMarkup()}"
                    : $"  [green]✓[/] [cyan]{dbp.Db}[/] — up to date · [yellow]{status.Text.EscapeMarkup()}[/]"
                      + (run.IsBehind(dbp.Db) ? $" [grey](--execute stamps rev {revision.Number})[/]" : ""));
            }
        }
        AnsiConsole.WriteLine();

        // 5. Manual-only differences (changed field type / extent) cannot be done online.
        //    Refuse, and say so, rather than run an update that cannot produce the reference.
        if (plan.HasManual)
        {
            // Manual differences in any one database block the whole run, including the databases
            // that could be updated.
            AnsiConsole.MarkupLine("[red]✗ Not updating: the changes in red cannot be made by an update.[/]");
            AnsiConsole.MarkupLine("[grey]Nothing was changed. They need a planned dump and reload — contact Corvane Software.[/]");
            // The summary is kept in _updateSummary alongside the console output for the caller to
            // use.
            _updateSummary = "Not updated: some differences need a planned dump and reload (a changed type or EXTENT). Nothing was changed — contact Corvane Software.";
            return 1;
        }

        // 6. No structural differences. A database whose stamp is behind the reference
        //    is still stamped up to it.
        if (!plan.HasWork)
        {
            // Every database that is not Current is stamped here (Unstamped, BeforeRevisions,
            // Behind); Current and Unverifiable ones are left alone.
            var unstamped = dbs
                .Where(run.IsBehind)
                .ToList();

            // With no database behind there is nothing to stop or stamp, so this returns 0 even
            // without --execute.
            if (unstamped.Count == 0)
            {
                AnsiConsole.MarkupLine($"[green]✓ Already up to date at {revision.ToString().EscapeMarkup()} — nothing to do.[/]");
                _updateSummary = $"Already up to date at {revision} — nothing was stopped.";
                return 0;
            }

            // The preview names the databases to stamp but stamps nothing and leaves
            // _updateSummary unset.
            if (dryRun)
            {
                AnsiConsole.MarkupLine(
                    $"[green]✓ Nothing to load.[/] [grey]--execute stamps {revision.ToString().EscapeMarkup()} in {string.Join(", ", unstamped)}.[/]");
                return 0;
            }

            // Stamping here runs without stopping services or opening a maintenance window, since
            // no schema changes are loaded.
            var (stamped, stampError) =
                await StampRevisionAsync(env, cluster, revision, unstamped, stampUser, stampPassword);
            AnsiConsole.MarkupLine(stamped
                ? $"[green]✓ Up to date — stamped {revision.ToString().EscapeMarkup()} in {string.Join(", ", unstamped)}.[/]"
                : $"[red]✗ Up to date, but the revision was not stamped: {stampError.EscapeMarkup()}[/]");
            _updateSummary = stamped
                ? $"Already up to date at {revision} — stamped it in {string.Join(", ", unstamped)}; nothing was stopped."
                : "Up to date, but the revision could not be stamped: " + stampError;
            // A failed stamp makes the command fail even though the schemas already match.
            return stamped ? 0 : 1;
        }

        // Only databases with work are backed up, written to, confirmed and applied; databases
        // without work are left out from here on.
        var databasesWithWork = plan.DatabasesWithWork;

        // 7. What will be stopped and restarted, and for how long the site is down.
        var runningServices = new List<string>();
        // runningServices only feeds the printed step 3; RunAsync is later given the full
        // serviceNames list.
        foreach (var svc in serviceNames)
        {
            var state = await WindowsServiceManager.QueryAsync(svc);
            if (state is { Exists: true, Running: true }) runningServices.Add(svc);
        }

        AnsiConsole.MarkupLine("[bold]What the update does:[/]");
        // The printed steps describe the order RunAsync is expected to follow, starting with a
        // backup of the databases with work.
        AnsiConsole.MarkupLine($"  [grey]1.[/] Back up {string.Join(", ", databasesWithWork)} — if the backup fails, it stops here and nothing changes.");
        AnsiConsole.MarkupLine("  [grey]2.[/] Open a maintenance window, so other Corvane services report planned maintenance.");
        AnsiConsole.MarkupLine(runningServices.Count > 0
            ? $"  [grey]3.[/] Stop {string.Join(", ", runningServices)} — payments and syncing pause until step 6."
            : "  [grey]3.[/] No Corvane services running here to stop.");
        AnsiConsole.MarkupLine("  [grey]4.[/] For each database in turn: disconnect everyone, load the changes, start it again (about a minute each).");
        AnsiConsole.MarkupLine(disconnect
            ? "     [yellow]Anyone in the middle of saving loses that work (--disconnect).[/]"
            : "     A database with someone in the middle of saving is skipped, not interrupted.");
        AnsiConsole.MarkupLine("  [grey]5.[/] Check the databases against the reference again.");
        AnsiConsole.MarkupLine("  [grey]6.[/] Start the services again and close the window.");
        AnsiConsole.MarkupLine("[yellow]Dalrofen users are disconnected while their database is updated — choose a quiet time.[/]");
        AnsiConsole.WriteLine();

        if (dryRun)
        {
            // Every argument except the execute spellings --execute, -x and --apply is kept in
            // order and one --execute is appended, so the printed command never repeats the flag.
            var apply = string.Join(' ',
                new[] { ObservabilityProduct, "schema", "update" }
                    .Concat(args.Where(a => a is not ("--execute" or "-x" or "--apply")))
                    .Append("--execute"));
            AnsiConsole.MarkupLine("[grey]Nothing was changed. To do it:[/]");
            AnsiConsole.MarkupLine($"  [cyan]{apply.EscapeMarkup()}[/]");
            return 0;
        }

        // --yes or -y skips the prompt. In quiet or json mode the prompt cannot be shown, so a
        // missing --yes refuses with 1, while a user declining interactively exits with 0.
        if (!args.Any(a => a is "--yes" or "-y") &&
            (CommandHelpers.PromptsSuppressed ||
             !AnsiConsole.Confirm($"Update {string.Join(", ", databasesWithWork)} now? Users on those databases will be disconnected.", defaultValue: false)))
        {
            AnsiConsole.MarkupLine(CommandHelpers.PromptsSuppressed
                ? "[yellow]Not updating: quiet/json mode cannot ask. Add --yes to confirm.[/]"
                : "[grey]Cancelled — nothing was changed.[/]");
            return CommandHelpers.PromptsSuppressed ? 1 : 0;
        }

        // 8. Write each database's apply.df under WorkRoot\migrations.
        if (!await WriteApplyFilesAsync(services, env, version, databasesWithWork, comparison, reference))
            return 1;

        // A database whose apply.df was not written is dropped from the requests without a
        // message; only an empty list is reported.
        var requests = databasesWithWork
            .Select(run.ApplyTarget)
            .Where(t => File.Exists(t.Item2))
            .Select(run.ToRequest)
            .ToList();

        // If no apply.df exists at all, the run stops here with 1, before any backup is taken or
        // any service is stopped.
        if (requests.Count == 0)
        {
            AnsiConsole.MarkupLine($"[red]✗ No apply.df was generated under {migrationsDir.EscapeMarkup()} — nothing was changed.[/]");
            return 1;
        }

        // 9. Run the update through its ports, under a maintenance lease.
        var result = await new SchemaUpdate(
            new SchemaUpdate.Ports
            {
                Backup = offlinePorts.Backup,
                OpenWindow = run.OpenWindowAsync,
                RecordServices = run.RecordStoppedAsync,
                StopService = WindowsServiceManager.StopAsync,
                StartService = WindowsServiceManager.StartAsync,
                Apply = run.ApplyOfflineAsync,
                Recheck = run.RecheckAsync,
                StampRevision = run.StampAsync,
                CloseWindow = () => Task.FromResult(
                    MaintenanceWindowStore.TryClear(null, out var reason)
                        ? (true, "closed")
                        : (false, "could not clear the window marker: " + reason))
            },
            WriteUpdateLog)
        .RunAsync(requests, serviceNames);

        // The overall steps are printed first, without Re-check, which is printed separately after
        // the per-database outcomes.
        AnsiConsole.WriteLine();
        foreach (var step in result.Steps.Where(s => s.Name != "Re-check"))
            AnsiConsole.MarkupLine($"  {(step.Ok ? "[green]✓[/]" : "[red]✗[/]")} {step.Name.EscapeMarkup()} — {step.Detail.EscapeMarkup()}");

        var tracker = services.GetRequiredService<SchemaVersionTracker>();
        foreach (var outcome in result.Outcomes)
        {
            AnsiConsole.MarkupLine($"  [cyan]{outcome.Db}[/]");
            // Backup steps are left out of the per-database listing.
            foreach (var step in outcome.Steps.Where(s => s.Name != "Backup"))
                AnsiConsole.MarkupLine($"    {(step.Ok ? "[green]✓[/]" : "[red]✗[/]")} {step.Name} — {step.Detail.EscapeMarkup()}");

            // Only applied databases are recorded in the tracker, with the checksum of the request
            // whose Db matches exactly.
            if (outcome.Applied)
                await tracker.RecordAsync(outcome.Db, version, requests.First(r => r.Db == outcome.Db).Checksum);
        }

        var check = result.Check;
        // A null Check prints nothing; the mark is green only when the check succeeded and nothing
        // remains.
        if (check is not null)
            AnsiConsole.MarkupLine($"  {(check.Ok && check.Remaining == 0 ? "[green]✓[/]" : "[red]✗[/]")} Re-check — {check.Detail.EscapeMarkup()}");

        // 10. Outcome.
        AnsiConsole.WriteLine();
        // On success the summary says a backup was taken first and everything is running again.
        if (result.Succeeded)
        {
            AnsiConsole.MarkupLine($"[bold green]✓ Done — {string.Join(", ", databasesWithWork)} are at {revision.ToString().EscapeMarkup()} and everything is running again.[/]");
            _updateSummary = $"Updated {string.Join(", ", databasesWithWork)} to {revision}; a backup was taken first and everything is running again.";
            return 0;
        }

        if (result.NothingChanged)
        {
            AnsiConsole.MarkupLine("[red]✗ The update did not start — nothing was changed.[/] [grey]Fix the step marked ✗ and run it again.[/]");
            // The last failing step is named in the summary; if none failed, the null-conditionals
            // leave its name and detail empty.
            var failed = result.Steps.LastOrDefault(s => !s.Ok);
            _updateSummary = $"Did not start — nothing was changed. {failed?.Name}: {failed?.Detail}";
        }
        else
        {
            AnsiConsole.MarkupLine("[bold red]✗ The update did not finish cleanly.[/]");
            // Only outcomes that were not applied or whose brokers did not come back up are
            // listed.
            foreach (var outcome in result.Outcomes.Where(o => !o.Applied || !o.BrokersUp))
                AnsiConsole.MarkupLine($"  [red]•[/] {outcome.Summary.EscapeMarkup()}");

            if (result.ServicesNotRestarted.Count > 0)
                AnsiConsole.MarkupLine($"  [red]•[/] Not running again: {string.Join(", ", result.ServicesNotRestarted).EscapeMarkup()} — start them from Services, then 'dalrofen-dba maintenance end --execute'.");

            if (result.WindowOpen)
                AnsiConsole.MarkupLine("  [red]•[/] The maintenance window is still open. When everything is back: [cyan]dalrofen-dba maintenance end --execute[/].");

            // A null Check makes this comparison false, so no remaining-changes line is printed
            // then.
            if (result.Check?.Remaining > 0)
                AnsiConsole.MarkupLine("  [red]•[/] Some changes are still missing. Run [cyan]dalrofen-dba schema update[/] again to see what is left.");

            AnsiConsole.MarkupLine("[grey]A backup was taken before anything changed. Send 'dalrofen-dba support' to Corvane if you need help.[/]");
            _updateSummary = "Did not finish cleanly"
                + (result.WindowOpen ? " — the maintenance window is still open; run 'dalrofen-dba maintenance end --execute' when everything is back" : "")
                + (result.ServicesNotRestarted.Count > 0 ? $"; not running again: {string.Join(", ", result.ServicesNotRestarted)}" : "")
                + ". A backup was taken first; the run log on the database host has the detail.";
        }

        // Both the not-started and the not-finished paths end here with exit code 1.
        return 1;
    }
}
