/*
 * Opens a maintenance window: it parses the flags, refuses to start while a live window exists
 * (offering to take over a stale one), backs up every database, writes an exclusive window marker
 * holding a lease, then stops the requested Windows services and every database. The order
 * matters: backups run before the marker is taken or anything stops, so a failed backup returns
 * with the cluster untouched. Stopped services are written into the marker before the databases go
 * down. A dry run reports the plan from the same running/stopped split and returns before any
 * prompt, backup, marker or stop.
 */
using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Backup;
using Telvonex.Dalrofen.Dba.Infrastructure.Maintenance;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli;

internal partial class Program
{
    /// <summary>
    /// Returns an exit code: 0 when the window opens cleanly, on a dry run, or when the operator
    /// declines a prompt; 1 when a precondition, backup, marker write or any stop fails.
    /// </summary>
    public static async Task<int> MaintenanceStartAsync(IServiceProvider services, string[] args)
    {
        var dryRun = CommandHelpers.IsDryRun(args);

        // --yes answers the opening prompt in advance and also skips the stale-window takeover
        // prompt.
        var yes = args.Any(a => a is "--yes" or "-y");
        var skipBackup = args.Any(a => a == "--skip-backup");

        var reason = CommandHelpers.ParseFlag(args, "--reason")?.Trim() ?? "planned maintenance";
        var servicesArg = CommandHelpers.ParseFlag(args, "--services");
        // Without --services no Windows service is touched; only databases are stopped.
        var includedServices = string.IsNullOrWhiteSpace(servicesArg)
            ? Array.Empty<string>()
            : SplitList(servicesArg);

        var maxDurationArg = CommandHelpers.ParseFlag(args, "--max-duration");
        // The duration is whole minutes: "--max-duration 90" gives 1h30, while "0", "-5" or "abc"
        // fall back to the store's default duration.
        var maxDuration = int.TryParse(maxDurationArg, out var minutes) && minutes > 0
            ? TimeSpan.FromMinutes(minutes)
            : MaintenanceWindowStore.DefaultDuration;
        {
            var env = await CommandHelpers.ResolveEnvironmentAsync(services);
            // A missing environment aborts before anything is read, printed or changed.
            if (env is null) return 1;

            var cluster = CommandHelpers.ResolveCluster(services);
            var processes = services.GetRequiredService<OeProcessManager>();
            var backups = services.GetRequiredService<BackupService>();

            AnsiConsole.Write(new Rule("[bold cyan]Maintenance Window — Start[/]").RuleStyle("grey"));

            // --- Preconditions -------------------------------------------------
            var existing = MaintenanceWindowStore.Read();
            // A live window blocks the start even on a dry run, because this check comes before
            // the dry-run branch.
            if (existing is not null && !MaintenanceWindowStore.IsStale(existing))
            {
                AnsiConsole.MarkupLine(
                    $"[red]✗ A maintenance window is already open[/] — {existing.Reason.EscapeMarkup()} by {existing.Owner.EscapeMarkup()} until {existing.ExpiresUtc.ToLocalTime():yyyy-MM-dd HH:mm}.");
                AnsiConsole.MarkupLine(
                    "[grey]Finish it with 'dalrofen-dba maintenance end', or 'maintenance abort' to leave the databases down deliberately.[/]");
                return 1;
            }

            // The stale marker is not removed here; declining returns 0 with nothing changed, and
            // the actual deletion waits until after the backups succeed.
            if (existing is not null)
            {
                AnsiConsole.MarkupLine(
                    $"[yellow]⚠ A stale window is on file[/] ({existing.Reason.EscapeMarkup()} by {existing.Owner.EscapeMarkup()}, expiry {existing.ExpiresUtc.ToLocalTime():yyyy-MM-dd HH:mm}). Its lease has expired; this start will take it over.");
                if (!yes && !dryRun && !AnsiConsole.Confirm("Take over the stale window?", false))
                    return 0;
            }

            // --- Split the cluster: which databases may an online backup cover? ---
            var up = new List<string>();
            var down = new List<string>();
            // Any holder state other than the enum's default puts the database in the
            // online-backup list, and the default state puts it in the cold-copy list; both lists
            // keep startup order.
            foreach (var db in cluster.StartupOrder())
            {
                var state = (await processes.GetHolderStateAsync(db.Name)).State;
                (state != default ? up : down).Add(db.Name);
            }

            // The expiry is computed once, so the dry-run text, the confirmation prompt and the
            // lease all show the same time: 14:00 UTC plus 90 minutes gives 15:30 UTC.
            var window = DateTimeOffset.UtcNow + maxDuration;

            // --- Dry run: everything it would do, nothing changed --------------
            if (dryRun)
            {
                // Everything below only prints; the return at the end leaves the marker, services
                // and databases as they were.
                CommandHelpers.ShowDryRunBanner("maintenance start");
                AnsiConsole.MarkupLine($"[bold yellow]Would open a window until {window.ToLocalTime():yyyy-MM-dd HH:mm}[/] ({reason.EscapeMarkup()}).");
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine(skipBackup
                    ? "[bold]1.[/] Back up [yellow]nothing (--skip-backup)[/] before anything stops:"
                    : "[bold]1.[/] Back up every database before anything stops:");
                AnsiConsole.MarkupLine($"     online probkup: {(up.Count > 0 ? string.Join(", ", up) : "[grey]none running[/]")}");
                AnsiConsole.MarkupLine($"     cold copy (already down): {(down.Count > 0 ? string.Join(", ", down) : "[grey]none[/]")}");
                AnsiConsole.MarkupLine($"[bold]2.[/] Take the window marker exclusively ([cyan]{MaintenanceWindowStore.MarkerPath().EscapeMarkup()}[/]).");
                AnsiConsole.MarkupLine($"[bold]3.[/] Stop services: {(includedServices.Length > 0 ? string.Join(", ", includedServices) : "[grey]none (pass --services to include them)[/]")}");
                AnsiConsole.MarkupLine("[bold]4.[/] Stop every database in reverse startup order and verify with proutil -C holder.");
                AnsiConsole.MarkupLine("[grey]Run the work (schema apply --offline --skip-backup, structure repair, restore…), renew if it runs long, then 'dalrofen-dba maintenance end --execute'.[/]");
                AnsiConsole.MarkupLine("[grey]Nothing was changed. Add --execute to open the window.[/]");
                return 0;
            }

            // The prompt defaults to no, so just pressing Enter declines and returns 0 before any
            // backup.
            if (!yes && !AnsiConsole.Confirm(
                    $"Open a maintenance window until {window.ToLocalTime():yyyy-MM-dd HH:mm}? Every database will be stopped.", false))
                return 0;

            // --- 1. Back up before anything stops ------------------------------
            var failedServices = new List<string>();

            // With --skip-backup both backup kinds are bypassed, and the run goes straight to
            // taking the window.
            if (skipBackup)
            {
                AnsiConsole.MarkupLine("[yellow]⚠ --skip-backup: the window is opening with no fresh backup.[/]");
            }
            else
            {
                // The online backup runs only when something is running. On failure it reports the
                // overall error if there is one, otherwise each failed database joined with "; ",
                // and returns 1 before the marker is written.
                if (up.Count > 0)
                {
                    var backup = await AnsiConsole.Status()
                        .Spinner(Spinner.Known.Dots)
                        .StartAsync("Backing up the running databases (probkup)…",
                            _ => backups.RunOnlineBackupAsync(up.ToArray()));

                    if (!backup.Succeeded)
                    {
                        var failures = backup.DatabaseResults.Where(r => !r.Succeeded).Select(r => $"{r.DatabaseName}: {r.ErrorMessage}");
                        AnsiConsole.MarkupLine($"[red]✗ Backup failed — nothing was stopped: {(backup.ErrorMessage ?? string.Join("; ", failures)).EscapeMarkup()}[/]");
                        return 1;
                    }

                    AnsiConsole.MarkupLine($"[green]✓[/] Online backup → {backup.DestinationPath.EscapeMarkup()}");
                }

                // The cold copy follows the same failure rule; if it fails, the online backup
                // already taken stays on disk but nothing has been stopped.
                if (down.Count > 0)
                {
                    var coldBackup = await AnsiConsole.Status()
                        .Spinner(Spinner.Known.Dots)
                        .StartAsync("Copying the stopped databases (cold backup)…",
                            _ => backups.RunOfflineBackupAsync(down.ToArray()));

                    if (!coldBackup.Succeeded)
                    {
                        var failures = coldBackup.DatabaseResults.Where(r => !r.Succeeded).Select(r => $"{r.DatabaseName}: {r.ErrorMessage}");
                        AnsiConsole.MarkupLine($"[red]✗ Cold backup failed — nothing was stopped: {(coldBackup.ErrorMessage ?? string.Join("; ", failures)).EscapeMarkup()}[/]");
                        return 1;
                    }

                    AnsiConsole.MarkupLine($"[green]✓[/] Cold copy → {coldBackup.DestinationPath.EscapeMarkup()}");
                }
            }

            // --- 2. Take the window ---------------------------------------------
            var owner = $"{Environment.UserDomainName}\\{Environment.UserName}";
            // The lease lists every database in startup order and starts with an empty services
            // list, which is filled in later with a copy of this lease.
            var lease = new MaintenanceLease(
                owner,
                Environment.ProcessId,
                Environment.MachineName,
                reason,
                DateTimeOffset.UtcNow,
                window,
                cluster.StartupOrder().Select(d => d.Name).ToList(),
                Array.Empty<string>());

            // The stale marker is cleared only when one was read at the start and only after
            // backups succeeded; if clearing fails, the run returns 1 with nothing stopped.
            if (existing is not null && !MaintenanceWindowStore.TryDeleteStale(error: out var staleError))
            {
                AnsiConsole.MarkupLine($"[red]✗ Could not clear the stale window: {staleError.EscapeMarkup()}.[/] [grey]Run elevated and retry.[/]");
                return 1;
            }

            try
            {
                // False means another window appeared between the read at the start and this
                // create, so this run backs off without stopping anything.
                if (!await MaintenanceWindowStore.TryCreateAsync(lease))
                {
                    AnsiConsole.MarkupLine("[red]✗ Another maintenance window was opened while this one was being prepared — nothing was stopped by this run.[/]");
                    AnsiConsole.MarkupLine("[grey]Run 'dalrofen-dba maintenance status' to see it.[/]");
                    return 1;
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Only an access-denied error is caught here; any other exception from the create
                // propagates to the caller.
                AnsiConsole.MarkupLine($"[red]✗ Could not write the window marker: {ex.Message.EscapeMarkup()}[/]");
                AnsiConsole.MarkupLine("[grey]The site-state folder is Administrators + SYSTEM only — run this elevated.[/]");
                return 1;
            }

            AnsiConsole.MarkupLine($"[green]✓[/] Window taken until {window.ToLocalTime():yyyy-MM-dd HH:mm} — marker written.");

            // --- 3. Stop the services -----------------------------------------
            var stoppedServices = new List<string>();

            // A service that fails to stop is recorded and the loop moves on, so one bad service
            // blocks neither the other services nor the database stop. The failure list also
            // collects database failures below.
            foreach (var service in includedServices)
            {
                var change = await WindowsServiceManager.StopAsync(service);

                if (!change.Ok)
                {
                    failedServices.Add($"{service}: {change.Detail}");
                    AnsiConsole.MarkupLine($"  [red]✗[/] {service.EscapeMarkup()}: {change.Detail.EscapeMarkup()}");
                    continue;
                }

                // Only services this call actually changed are kept, so a service that was already
                // stopped is not handed to 'maintenance end'.
                if (change.Changed)
                    stoppedServices.Add(service);

                AnsiConsole.MarkupLine($"  [green]✓[/] {service.EscapeMarkup()}: {change.Detail.EscapeMarkup()}");
            }

            // Record what this run stopped before the database stop.
            if (stoppedServices.Count > 0)
            {
                try
                {
                    // The marker is rewritten with the stopped services before the databases go
                    // down. A write failure is only warned about, and the run continues with the
                    // databases.
                    await MaintenanceWindowStore.WriteAsync(lease with { Services = stoppedServices });
                }
                catch (Exception ex)
                {
                    AnsiConsole.MarkupLine($"[yellow]⚠ Could not record the stopped services in the window marker: {ex.Message.EscapeMarkup()}[/]");
                    AnsiConsole.MarkupLine($"[yellow]  Recorded nowhere else: {string.Join(", ", stoppedServices).EscapeMarkup()} — 'maintenance end' will not restart them.[/]");
                }
            }

            // --- 4. Stop every database, downstream first ----------------------
            foreach (var database in cluster.StartupOrder().Reverse())
            {
                // The loop runs in reverse startup order, so the database started last stops
                // first; a failed stop is recorded and the loop continues with the rest.
                var outcome = await processes.StopAsync(database.Name);

                if (outcome.Success)
                    AnsiConsole.MarkupLine($"  [green]✓[/] {database.Name}: stopped");
                else
                {
                    failedServices.Add($"{database.Name}: {outcome.ErrorMessage}");
                    AnsiConsole.MarkupLine($"  [red]✗[/] {database.Name}: {outcome.ErrorMessage?.EscapeMarkup()}");
                }
            }

            AnsiConsole.WriteLine();

            // Any service or database failure returns 1, but the marker stays in place, so the
            // window remains open for a retry or an abort.
            if (failedServices.Count > 0)
            {
                AnsiConsole.MarkupLine($"[bold red]⚠ The window is open but not everything stopped. Do not restart the server. Retry 'dalrofen-dba stop', then run the work or 'maintenance abort'.[/]");
                foreach (var f in failedServices) AnsiConsole.MarkupLine($"  [red]•[/] {f.EscapeMarkup()}");
                return 1;
            }

            // Reached only when every requested service and every database stopped without error.
            AnsiConsole.MarkupLine("[bold green]✓ Window open — every database is stopped.[/]");
            AnsiConsole.MarkupLine("[grey]Run the work now (e.g. [cyan]dalrofen-dba schema apply all --offline --skip-backup --yes -x[/]), then [cyan]dalrofen-dba maintenance end -x[/]. Long work: [cyan]maintenance renew -x[/].[/]");
            return 0;
        }
    }
}
