using Telvonex.Dalrofen.Dba.Core;
using static Telvonex.Dalrofen.Dba.Core.ScheduledJobs;
using Telvonex.Dalrofen.Dba.Infrastructure;
using Microsoft.AspNetCore.Components;

namespace Telvonex.Dalrofen.Dba.Web.Components;

// The Backups tab: is it covered, and is what is on disk recent.
//
// Backed-up is not the same as contained. A full backup each day keeps the disk
// current but loses minutes of work when the box is taken out; the log copies
// are what close that gap, and a database on the full recovery model without
// them has no real protection even when the daily full succeeds. So the answer
// to "am I covered" is read from what is scheduled, not from what is on the
// shelf — because what is on the shelf only ever proves the last run.
public partial class BackupsTab
{
    // How many recent copies each database card lists before summing up the rest.
    private const int MaxPerDatabase = 5;

    /// <summary>
    /// Defaults to an empty report so the first render before parameters arrive shows no gaps
    /// rather than failing on null.
    /// </summary>
    [Parameter, EditorRequired]
    public BackupReport Report { get; set; } = BackupReport.Empty();

    // Whether the server has the after-imaging hook. On a server without it there
    // is nothing for the after-imaging job to do, and prescribing it would be wrong.
    [Parameter]
    public bool AfterImagingEnabled { get; set; }

    // What is missing, each with the command that would fix it. Built in
    // OnParametersSet rather than during render, so that the work does not run
    // on every re-render of a table.
    private List<Gap> _gaps = [];

    /// <summary>
    /// Runs before each render that follows a parameter change, so the gap list always matches the
    /// current Report and AfterImagingEnabled together.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Reset on every parameter set so gaps from a previous report never carry over; an early
        // return below leaves the list empty and the warning hidden.
        _gaps = [];

        // When the task scheduler will not answer at all, none of the "not
        // scheduled" findings can be trusted — they would all be false, and the
        // page would tell a covered server it is bare. Say that the list could
        // not be read instead, and let the Jobs card show the reason.
        if (Report.ScheduleError is not null) return;

        // A missing scheduled backup is reported even when cleanup or after-imaging gaps are also
        // present; each check adds its own entry, in this order.
        if (!Report.HasScheduledBackup)
        {
            // The 02:00 full backup sits before the 03:00 daily after-imaging jobs and the 04:00
            // cleanup, so pruning runs after the night's new copy exists.
            _gaps.Add(new Gap(
                "No backup is scheduled",
                $"dalrofen-dba schedule install --type {Online.Type} --at 02:00"));
        }

        // Old archives are never deleted unless cleanup is scheduled, so an
        // unattended server slowly fills its disk and then stops backing up.
        if (!Report.HasScheduledCleanup)
        {
            // Uses the same install verb as the backup gap; only the type and time differ.
            _gaps.Add(new Gap(
                "Old backups are never pruned, so the disk keeps filling",
                $"dalrofen-dba schedule install --type {Cleanup.Type} --at 04:00"));
        }

        // Anything after the full backup, found only when the switch is known:
        // without it the database halts when the extents fill. Each gap names the
        // command for what is missing, since running one job under another's name
        // would not give the protection the setting asked for.
        foreach (var kind in Report.MissingAfterImagingJobs(AfterImagingEnabled))
        {
            // One entry per missing kind, so two missing kinds give two commands, never a merged
            // one.
            _gaps.Add(new Gap(
                $"Recovery log is on but \"{kind.Type}\" is not scheduled — " +
                "without it the database halts when the extents fill",
                InstallCommandFor(kind)));
        }
    }

    // The install command that fixes one gap. The switch runs hourly and takes no
    // destination; the other kinds run daily and take the destination flag that is
    // declared on the kind, which is where it already is; repeating it here would
    // let the two drift, and a command that did not match what the kind expects
    // would register a scheduled job that can never succeed.
    private static string InstallCommandFor(ScheduledJobKind kind) =>
        kind == AiSwitch
            ? $"dalrofen-dba schedule install --type {kind.Type} --schedule hourly"
            : $"dalrofen-dba schedule install --type {kind.Type} --schedule daily --at 03:00 " +
              $"{kind.DestinationFlag} <archive folder>";

    // Backup times are kept in UTC; the operator reads local times, so convert
    // at the edge rather than letting the page show UTC.
    private static DateTime Local(DateTime when) =>
        when.Kind == DateTimeKind.Utc ? when.ToLocalTime() : when;

    // The task service reports missing values as the literal string "N/A", not
    // as empty, so show those as a dash.
    private static string Blank(string? value) =>
        string.IsNullOrWhiteSpace(value) || value.Contains("N/A", StringComparison.OrdinalIgnoreCase)
            ? "—"
            : value;

    // A task that has never run reports N/A or 11/30/1999 as its last run time (and 267011,
    // "has not yet run", as its last result), so the markup asks this before LastRunFailed.
    private static bool NeverRan(string? lastRun) =>
        string.IsNullOrWhiteSpace(lastRun) ||
        lastRun.Contains("N/A", StringComparison.OrdinalIgnoreCase) ||
        lastRun.StartsWith("11/30/1999", StringComparison.Ordinal);

    // One missing thing and what fixes it.
    private sealed record Gap(string Summary, string Command);
}
