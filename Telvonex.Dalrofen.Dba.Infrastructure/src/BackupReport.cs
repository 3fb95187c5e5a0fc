using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Scheduling;

namespace Telvonex.Dalrofen.Dba.Infrastructure;

/// <summary>
/// Dashboard <c>Backup</c> page view-model — which backups exist, how they are distributed
/// (rollups + cold copies), the retention policy enforced for the startup set, and the
/// Task Scheduler jobs registered for DBA automation ("can I schedule backups at all, here").
/// Produced by <see cref="BackupReportCollector"/>.
/// </summary>
/// <param name="BackupPath">Effective backup folder ("" when the cluster has no resolvable path).</param>
/// <param name="FolderExists">Whether <paramref name="BackupPath"/> exists on disk.</param>
/// <param name="History">Backups per DB — hot copies + cold copies (rollup).</param>
/// <param name="Retention">The retention policy enforced for the default startup set; null when resolution failed.</param>
/// <param name="Jobs">Dalrofen DBA Task Scheduler jobs ("Dalrofen DBA …") with their action-kind classification.</param>
/// <param name="ScheduleError">Non-null when the schedule list could not be enumerated.</param>
/// <remarks>
/// <para>
/// <see cref="HasScheduledBackup"/>/<see cref="HasScheduledCleanup"/> answer the page's primary evidence
/// question — whether any automation exists at all. The missing-after-imaging derivation drives the
/// recommendation cards (<see cref="MissingAfterImagingJobs"/>).
/// </para>
/// </remarks>
public sealed record BackupReport(
    string BackupPath,
    bool FolderExists,
    IReadOnlyDictionary<string, IReadOnlyList<BackupFile>> History,
    RetentionPolicy? Retention,
    IReadOnlyList<ScheduledJobStatus> Jobs,
    string? ScheduleError)
{
    /// <summary>DBA task-name prefix that identifies this DBA's jobs.</summary>
    public const string TaskNamePrefix = "Dalrofen DBA";

    /// <summary>Empty report for a cluster without a resolvable backup path (freshly-opened session).</summary>
    public static BackupReport Empty(string? error = null) => new("", false,
        new Dictionary<string, IReadOnlyList<BackupFile>>(), null, Array.Empty<ScheduledJobStatus>(), error);

    /// <summary>True when any DBA-managed backup job exists — the "can I schedule backups at all" verdict.</summary>
    public bool HasScheduledBackup => Jobs.Any(j => j.Kind == ScheduledJobs.Online || j.Kind == ScheduledJobs.Offline);

    /// <summary>True when the cleanup job is scheduled.</summary>
    public bool HasScheduledCleanup => Jobs.Any(j => j.Kind == ScheduledJobs.Cleanup);

    /// <summary>
    /// AI-over-cluster DBA jobs (switch + archive) that are NOT scheduled — evaluated only when the
    /// cluster actually has an <c>AfterImaging</c> member (<paramref name="afterImagingEnabled"/>) or one of
    /// these jobs already exists, so other clusters get no recommendation. Drives the
    /// "ajánlott feladatütemezések" cards.
    /// </summary>
    public IReadOnlyList<ScheduledJobKind> MissingAfterImagingJobs(bool afterImagingEnabled)
    {
        // A set of kinds, so duplicate jobs of one kind count once.
        var present = Jobs.Select(j => j.Kind).ToHashSet();
        // Recommend nothing when the cluster has no after-imaging member and neither after-imaging
        // job exists, so other clusters get no cards; one existing job is enough to report its
        // missing partner.
        if (!afterImagingEnabled && !present.Contains(ScheduledJobs.AiSwitch) && !present.Contains(ScheduledJobs.AiArchive))
            return Array.Empty<ScheduledJobKind>();
        // Kinds come back in a fixed order, switch before archive, with those already present
        // removed; with only the archive job scheduled the result is just the switch job.
        return new[] { ScheduledJobs.AiSwitch, ScheduledJobs.AiArchive }.Where(k => !present.Contains(k)).ToList();
    }

    /// <summary>
    /// Classifies a DBA-managed Task Scheduler job by the action kind registered at create time — the
    /// richest needle wins per task so <c>online-retention</c> is not misread as just <c>online</c>.
    /// Unmanaged or unknown-but-Dalrofen tasks classify as <c>null</c>.
    /// </summary>
    public static ScheduledJobKind? KindOf(ScheduledTaskInfo task) =>
        ScheduledJobs.All
            .OrderByDescending(k => k.Command.Length)
            .FirstOrDefault(k => ScheduledJobs.CommandLineRuns(task.CommandLine, k));
}

/// <summary>
/// Collects a <see cref="BackupReport"/>: folder listing + rollups (pure, no SQL), retention
/// policy resolution, and Task Scheduler enumeration. This is a read-only collection of existing
/// evidence, not an archive/switch decision.
/// </summary>
/// <remarks>
/// <paramref name="env"/>/<paramref name="cluster"/> are snapshots captured at construction;
/// retention resolution is deferred to <see cref="CollectAsync"/>.
/// </remarks>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class BackupReportCollector
{
    private readonly DalrofenEnvironment _env;
    private readonly DatabaseCluster _cluster;
    private readonly Telvonex.Dalrofen.Dba.Configuration.ConfigManager _configManager;
    private readonly TaskSchedulerService _scheduler;

    /// <param name="env">Session environment snapshot — <c>BackupPath</c> source.</param>
    /// <param name="cluster">Cluster inside <paramref name="env"/> — rollup universe.</param>
    /// <param name="configManager">Retention tier resolution (existing <c>BuildRetentionPolicies</c>).</param>
    /// <param name="scheduler">Task Scheduler seam.</param>
    public BackupReportCollector(DalrofenEnvironment env, DatabaseCluster cluster,
        Telvonex.Dalrofen.Dba.Configuration.ConfigManager configManager, TaskSchedulerService scheduler)
    {
        // Environment and cluster are kept as given at construction; retention is resolved only
        // when the report is collected.
        _env = env;
        _cluster = cluster;
        _configManager = configManager;
        _scheduler = scheduler;
    }

    /// <summary>
    /// Collects the dashboard report. Listing and retention failures degrade per field
    /// (empty history, null retention); a failed schedule query fills the schedule error slot.
    /// </summary>
    public async Task<BackupReport> CollectAsync()
    {
        // Startup order supplies the member names used both for cold-copy lookup and as the rollup
        // keys.
        var members = _cluster.StartupOrder().Select(d => d.Name).ToList();
        // A null, empty or whitespace path counts as missing without touching the disk; otherwise
        // the folder must exist for any listing to run.
        var exists = !string.IsNullOrWhiteSpace(_env.BackupPath) && Directory.Exists(_env.BackupPath);
        IReadOnlyDictionary<string, IReadOnlyList<BackupFile>> history;
        try
        {
            // Best-effort listing: a missing folder → empty sequence, keep rollup alive.
            var hotCopies = !exists
                ? Enumerable.Empty<(string FileName, long SizeBytes, DateTime ModifiedUtc)>()
                : Directory.GetFiles(_env.BackupPath!, "*.bkp")
                    .Select(f => new FileInfo(f)).Select(f => (f.Name, f.Length, f.LastWriteTimeUtc));
            // Cold copies are only looked for inside an existing backup folder, scoped to the
            // startup members.
            var coldCopies = !exists
                ? Array.Empty<(string FileName, long SizeBytes, DateTime ModifiedUtc)>()
                : Backup.BackupFolder.ColdCopies(_env.BackupPath!, members);
            history = DashboardRollups.BackupsPerDb(hotCopies, members, coldCopies);
        }
        catch
        {
            // Any listing or cold-copy failure rebuilds the rollup from no files and no cold
            // copies, keeping the same member list, so the page gets a history instead of an
            // error.
            history = DashboardRollups.BackupsPerDb(Array.Empty<(string, long, DateTime)>(), members, null);
        }

        RetentionPolicy? retention = null;
        try
        {
            var policies = _configManager.BuildRetentionPolicies();
            var tier = _configManager.Config.Backup?.DefaultRetentionPolicy;
            // With no configured tier, the policy named "Default" is used.
            if (string.IsNullOrWhiteSpace(tier)) tier = "Default";
            // An unknown tier leaves retention null, the same outcome as a failure to build the
            // policies.
            policies.TryGetValue(tier, out retention);
        }
        catch
        {
            // policies cannot be built → retention stays null
        }

        // Not wrapped in a try; a failed query is expected to come back through Success and Error,
        // which end up in the report's schedule error.
        var scheduled = await _scheduler.ListTasksAsync();
        // Task names may carry leading backslashes from the scheduler folder path, so they are
        // stripped before the case-insensitive prefix match; "\dalrofen dba backup" matches.
        var jobs = scheduled.Tasks
            .Where(t => t.Name.TrimStart('\\').StartsWith(BackupReport.TaskNamePrefix, StringComparison.OrdinalIgnoreCase))
            .Select(t => new ScheduledJobStatus(t, BackupReport.KindOf(t)!))
            .ToList();

        // ScheduleError stays null on success, so a non-null value always means the job list may
        // be incomplete.
        return new BackupReport(_env.BackupPath, exists, history, retention, jobs,
            scheduled.Success ? null : scheduled.Error);
    }
}
