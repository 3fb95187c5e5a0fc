using System.Diagnostics;
using System.ServiceProcess;
using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Maintenance;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Infrastructure.Schema;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Trace;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli;

/// <summary>
/// CLI entry point. Handles subcommands, shared options, and bare invocation.
/// </summary>
partial class Program
{
    // ── Maintenance-window command handlers ───────────

    /// <summary>
    /// End a managed maintenance window: start what
    /// <c>maintenance start</c> stopped, restart the services it stopped, and
    /// only then clear the marker — so the bridge never resumes against
    /// databases that are not back, and the probes never go dark early.
    /// </summary>
    private static async Task<int> MaintenanceEndAsync(IServiceProvider services, string[] args)
    {
        var dryRun = CommandHelpers.IsDryRun(args);

        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (env is null) return 1;

        var cluster = CommandHelpers.ResolveCluster(services);
        var procMgr = services.GetRequiredService<OeProcessManager>();

        var lease = MaintenanceWindowStore.Read();
        if (lease is null)
        {
            AnsiConsole.MarkupLine("[green]No maintenance window marker on file — nothing to end.[/]");
            AnsiConsole.MarkupLine("[grey]A database that is down was not stopped by a window; bring it back with [cyan]dalrofen-dba start --execute[/] when you mean to.[/]");
            // Returning 0 with no marker lets a scheduled restore job run end repeatedly without
            // reporting an error.
            return 0; // nothing to end — idempotent for a scheduled restore job
        }

        // An expired lease is only reported here, never refused: ending the window is exactly what
        // an expired lease calls for.
        if (lease.Expired)
            AnsiConsole.MarkupLine((string)$"[yellow]⚠ The window lease expired at {lease.ExpiresUtc.ToLocalTime():yyyy-MM-dd HH:mm}[/] — ending it now.");

        // Fall back to dependency order when the lease names no databases.
        var dbsToStart = lease.Databases is { Count: > 0 }
            ? lease.Databases
            : [.. cluster.StartupOrder().Select(d => d.Name)];

        // The dry run stops before any port probe, so its "Would start" list includes databases
        // that are already running.
        if (dryRun)
        {
            CommandHelpers.ShowDryRunBanner("maintenance end");
            AnsiConsole.MarkupLine("[bold yellow]Would start:[/] " + Markup.Escape(string.Join(", ", dbsToStart)));
            if (lease.Services is { Count: > 0 })
                AnsiConsole.MarkupLine("[bold yellow]Would start services:[/] " + Markup.Escape(string.Join(", ", lease.Services)));
            AnsiConsole.MarkupLine("[bold yellow]Would clear:[/] " + Markup.Escape(MaintenanceWindowStore.MarkerPath()));
            AnsiConsole.MarkupLine("[grey]Add --execute to apply.[/]");
            return 0;
        }

        var failures = new List<string>();

        // Databases first — the services a window stops are usually application servers
        // that need their database to be up, and the bridge resumes only after both.
        foreach (var name in dbsToStart)
        {
            // A lease name missing from the cluster configuration is skipped silently, not counted
            // as a failure, so it cannot hold the window open.
            if (!cluster.Databases.TryGetValue(name, out var inst)) continue;
            // A database whose 4GL port already answers on loopback within two seconds is treated
            // as up and not started again, which keeps a re-run of end from double-starting
            // brokers.
            if (await OeProcessManager.IsPortOpenAsync("127.0.0.1", inst.FourGLPort, TimeSpan.FromSeconds(2)))
            {
                AnsiConsole.MarkupLine("  [blue]●[/] " + Markup.Escape(name) + ": already running");
                continue;
            }

            var r = await procMgr.StartPrimaryAsync(name);
            // AlreadyRunning counts as success, so a broker that came up between the port probe
            // and the start call does not fail the window.
            if (!r.Success && !r.AlreadyRunning)
            {
                failures.Add($"{name}: {r.ErrorMessage}");
                AnsiConsole.MarkupLine("  [red]✗[/] " + Markup.Escape(name) + ": " + Markup.Escape(r.ErrorMessage ?? string.Empty));
                continue;
            }

            AnsiConsole.MarkupLine("  [green]✓[/] " + Markup.Escape(name) + ": started");
            // The SQL broker is started only after the primary started here; a database found
            // already running above skips this step, so its SQL broker is not checked on a re-run.
            if (inst.SqlBrokerConfig is not null)
            {
                var sr = await procMgr.StartSqlAsync(name);
                if (!sr.Success && !sr.AlreadyRunning)
                {
                    failures.Add($"{name} SQL: {sr.ErrorMessage}");
                    AnsiConsole.MarkupLine("  [red]✗[/] " + Markup.Escape(name) + $" SQL: {Markup.Escape(sr.ErrorMessage ?? string.Empty)}");
                }
            }
        }

        // A null service list is treated as empty. Services are started in the order the lease
        // lists them, after every database, and a failure does not stop the remaining starts.
        foreach (var name in lease.Services ?? [])
        {
            var r = await WindowsServiceManager.StartAsync(name);
            if (!r.Ok) failures.Add($"{name}: {r.Detail}");
            // Both branches print the detail; only the colour and marker differ, and the failure
            // was already recorded above.
            AnsiConsole.MarkupLine(r.Ok
                ? "  [green]✓[/] " + Markup.Escape(name) + ": " + Markup.Escape(r.Detail)
                : "  [red]✗[/] " + Markup.Escape(name) + ": " + Markup.Escape(r.Detail));
        }

        AnsiConsole.WriteLine();
        if (failures.Count > 0)
        {
            // The window stays open: clearing the marker now would tell every
            // consumer the window is over while databases or services are still
            // down — exactly the false "connected" state the window exists to stop.
            AnsiConsole.MarkupLine("[bold red]⚠ The window is STILL OPEN — some brokers or services did not start.[/]");
            foreach (var f in failures)
                AnsiConsole.MarkupLine("  [red]•[/] " + Markup.Escape(f));
            AnsiConsole.MarkupLine("[grey]Fix and re-run 'maintenance end -x', or 'maintenance abort -x' to leave the databases down deliberately.[/]");
            return 1;
        }

        // The marker is cleared only after every database and service started; an earlier return
        // on any failure keeps it, so re-running end retries exactly the same lease.
        if (!MaintenanceWindowStore.TryClear(null, out var clearError))
        {
            // Everything is back, but a stale marker still makes the bridge and
            // status report planned maintenance — so this is a failure, not a
            // shrug: the command the operator expects to "do it right" must not
            // leave the state wrong behind it.
            AnsiConsole.MarkupLine("[red]✗ Databases and services are back, but the window marker could not be cleared: " + Markup.Escape(clearError ?? string.Empty) + "[/]");
            AnsiConsole.MarkupLine("[grey]The bridge will keep reporting planned maintenance. Remove the marker elevated and re-run 'maintenance status'.[/]");
            return 1;
        }

        AnsiConsole.MarkupLine("[bold green]✓ Window closed — databases and services are back.[/]");
        AnsiConsole.MarkupLine("[grey]Verify with [cyan]dalrofen-dba status[/] and [cyan]dalrofen-dba schema compare --live[/].[/]");
        return 0;
    }

    /// <summary>
    /// Abort a managed maintenance window without bringing anything back up:
    /// clear the marker and leave the databases as they were.
    /// Destructive enough to require <c>--yes</c> — its whole job is to turn a
    /// self-reported outage back into a reported one.
    /// </summary>
    private static async Task<int> MaintenanceAbortAsync(IServiceProvider services, string[] args)
    {
        var dryRun = CommandHelpers.IsDryRun(args);
        // --yes, -y and --force are accepted as equal ways to skip the confirmation prompt.
        var force = args.Any(a => a is "--yes" or "-y" or "--force");

        var lease = MaintenanceWindowStore.Read();
        if (lease is null)
        {
            AnsiConsole.MarkupLine("[grey]No maintenance window marker to abort.[/]");
            return 0;
        }

        if (dryRun)
        {
            CommandHelpers.ShowDryRunBanner("maintenance abort");
            AnsiConsole.MarkupLine($"[bold yellow]Would clear the window marker[/] ({Markup.Escape(lease.Reason)} by {Markup.Escape(lease.Owner)}) and leave the databases as they are.");
            AnsiConsole.MarkupLine("[yellow]The databases stay DOWN if they are down — that is the point of abort.[/]");
            AnsiConsole.MarkupLine("[grey]Add --execute to apply.[/]");
            return 0;
        }
        // The prompt defaults to no, so pressing Enter leaves the marker in place and returns 0.
        if (!force && !AnsiConsole.Confirm("Abort the window? The marker is cleared and any stopped database is left stopped — deliberately.", defaultValue: false))
            return 0;

        // Nothing has been stopped or started at this point, so a failed clear leaves the state
        // exactly as it was before the command.
        if (!MaintenanceWindowStore.TryClear(null, out var error))
        {
            AnsiConsole.MarkupLine("[red]✗ Could not clear the window marker: " + Markup.Escape(error ?? string.Empty) + "[/] " + "[grey]Run elevated and retry.[/]");
            return 1;
        }

        AnsiConsole.MarkupLine("[yellow]⚠ Window aborted — the marker is cleared. Any database that was stopped is still stopped.[/]");

        if (lease.Services is { Count: > 0 })
        {
            // The lease names what was stopped because the operator said so — surface that
            // list rather than leaving it buried in the audit trail.
            AnsiConsole.MarkupLine("[yellow]Services this window stopped and did not restart: " + Markup.Escape(string.Join(", ", lease.Services)) + "[/]");
            // Each service is queried only to report its current state; abort never starts or
            // stops one.
            foreach (var svc in lease.Services)
            {
                var state = await WindowsServiceManager.QueryAsync(svc);
                AnsiConsole.MarkupLine(state.Running
                    ? "  [grey]" + Markup.Escape(svc) + ": running[/]"
                    : $"  [yellow]{Markup.Escape(svc)}: {(state.Exists ? "stopped" : "not installed")}[/]");
            }
        }

        // An abort is logged regardless, because leaving databases down
        // deliberately is exactly what the record is for.
        var abortNote = $"Maintenance window aborted by {lease.Owner} on {lease.Machine}: \"{lease.Reason}\". " +
                        $"Databases may still be stopped: {string.Join(", ", lease.Databases)}. ";
        // The note is written after the marker is cleared, so a failed clear above never produces
        // an abort record.
        LogMaintenanceNote(abortNote + (lease.Services is { Count: > 0 }
            ? $"Services left stopped: {string.Join(", ", lease.Services)}."
            : ""));

        AnsiConsole.MarkupLine("[grey]Bring the databases back with [cyan]dalrofen-dba start --execute[/] when ready (the bridge resumes then).[/]");
        return 0;
    }

    /// <summary>
    /// Renew the lease on an OPEN window. An unattended job
    /// should renew on every pass, so the default duration becomes a watchdog
    /// period rather than a ceiling. An already expired lease is not renewed,
    /// so a lapsed window is never hidden after the fact.
    /// </summary>
    private static async Task<int> MaintenanceRenewAsync(IServiceProvider services, string[] args)
    {
        var dryRun = CommandHelpers.IsDryRun(args);
        // A missing, non-numeric, zero or negative --max-duration falls back to the default. For
        // example, --max-duration 90 sets the expiry to now plus 1 h 30 min.
        var maxDuration = int.TryParse(CommandHelpers.ParseFlag(args, "--max-duration"), out var md) && md > 0
            ? TimeSpan.FromMinutes(md)
            : MaintenanceWindowStore.DefaultDuration;

        var lease = MaintenanceWindowStore.Read();
        if (lease is null)
        {
            AnsiConsole.MarkupLine("[red]✗ No maintenance window is open — nothing to renew.[/]");
            return 1;
        }
        // The stale check comes before any write, so a lapsed lease is never pushed forward and
        // its expiry stays visible to the watchdog.
        if (MaintenanceWindowStore.IsStale(lease))
        {
            AnsiConsole.MarkupLine("[yellow]⚠ The lease has already expired — renewing it would hide the fact that the window lapsed.[/]");
            AnsiConsole.MarkupLine("[grey]End it ('maintenance end -x'), abort it, or open a fresh one with 'maintenance start'.[/]");
            return 1;
        }

        // The new expiry is counted from now, not from the old expiry, so renewing twice in a row
        // does not stack durations.
        var expires = DateTimeOffset.UtcNow + maxDuration;
        if (dryRun)
        {
            CommandHelpers.ShowDryRunBanner("maintenance renew");
            AnsiConsole.MarkupLine((string)$"[bold yellow]Would extend[/] the window ({Markup.Escape(lease.Reason)} by {Markup.Escape(lease.Owner)}) to {expires.ToLocalTime():yyyy-MM-dd HH:mm}.");
            AnsiConsole.MarkupLine("[grey]Add --execute to apply.[/]");
            return 0;
        }

        try
        {
            // Only ExpiresUtc changes; owner, reason, databases and services carry over unchanged
            // from the lease that was read.
            await MaintenanceWindowStore.WriteAsync(lease with { ExpiresUtc = expires });
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine("[red]✗ Could not rewrite the window marker: " + Markup.Escape(ex.Message) + "[/] " + "[grey]Run elevated and retry.[/]");
            return 1;
        }

        AnsiConsole.MarkupLine("[green]✓[/] " + $"Window renewed until {expires.ToLocalTime():yyyy-MM-dd HH:mm}.");
        return 0;
    }

    /// <summary>
    /// Scheduled-task watchdog. Exits non-zero when the window is stale —
    /// open past its lease — so task history and event-log alerting catch a
    /// window someone forgot to close. Opt-in: launch it on a schedule.
    /// </summary>
    private static int MaintenanceWatchdog()
    {
        // Only a stale lease exits 1; no marker and a live lease both exit 0, so the scheduled
        // task fails only on a forgotten window.
        var lease = MaintenanceWindowStore.Read();
        if (lease is null)
        {
            AnsiConsole.MarkupLine("[green]✓ No maintenance window open.[/]");
            return 0;
        }

        if (!MaintenanceWindowStore.IsStale(lease))
        {
            AnsiConsole.MarkupLine($"[grey]Window is healthy: {Markup.Escape(lease.Reason)} by {Markup.Escape(lease.Owner)}, expires {lease.ExpiresUtc.ToLocalTime():yyyy-MM-dd HH:mm}.[/]");
            return 0;
        }

        AnsiConsole.MarkupLine($"[bold red]⚠ Maintenance window expired[/] — {Markup.Escape(lease.Reason)} by {Markup.Escape(lease.Owner)} on {Markup.Escape(lease.Machine)}, expiry {lease.ExpiresUtc.ToLocalTime():yyyy-MM-dd HH:mm}.");
        AnsiConsole.MarkupLine("[red]The databases may still be stopped. Do not restart the server blindly.[/]");
        AnsiConsole.MarkupLine("[grey]Run 'dalrofen-dba maintenance status', then 'maintenance end -x' to restore service, or 'maintenance abort -x' to leave them down deliberately.[/]");
        return 1;
    }

    /// <summary>
    /// Append a note to the Application event log. Best effort: failures are
    /// ignored, and the marker file already carries the record for off-box
    /// watchdog consumers.
    /// </summary>
    private static void LogMaintenanceNote(string message)
    {
        try
        {
            // On other platforms the note is skipped without error, since EventLog is a Windows
            // API.
            if (!OperatingSystem.IsWindows()) return;

            // Writing with a source that is not yet registered may need elevation; any exception
            // from that falls into the catch below.
            using var log = new EventLog("Application") { Source = "TelvonexDalrofenDba" };
            log.WriteEntry(message, EventLogEntryType.Warning);
        }
        catch
        {
            // best effort
        }
    }
}
