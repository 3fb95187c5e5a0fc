using System.Text;

namespace Telvonex.Dalrofen.Dba.Core;

/// <summary>
/// A kind of scheduled job: the command it runs, the switch that takes its
/// destination (if any) and whether it needs after-imaging. <see cref="Type"/>
/// is the user-facing spelling.
/// </summary>
public sealed record ScheduledJobKind(
    string Type,
    string Command,
    string? DestinationFlag,
    bool RequiresAfterImaging,
    string Description);

/// <summary>
/// Every job kind a caller can schedule, on the same list, so that every
/// caller asking about a type gets the same rows.
/// </summary>
public static class ScheduledJobs
{
    public static readonly ScheduledJobKind Online =
        new("online", "backup online", null, false,
            "Hot backup of every database (recommended)");

    public static readonly ScheduledJobKind Offline =
        new("offline", "backup offline", null, false,
            "Cold backup — stops each database for the copy");

    public static readonly ScheduledJobKind Config =
        new("config", "backup config", null, false,
            "Zip the Dalrofen config files");

    public static readonly ScheduledJobKind Schema =
        new("schema", "backup schema", null, false,
            "Dump the live schema to .df (authenticates)");

    public static readonly ScheduledJobKind Cleanup =
        new("cleanup", "backup cleanup", null, false,
            "Prune old backups per the retention policy");

    public static readonly ScheduledJobKind AiSwitch =
        new("ai-switch", "ai switch", null, true,
            "Switch to the next after-image extent (pair with ai-archive)");

    public static readonly ScheduledJobKind AiArchive =
        new("ai-archive", "ai archive", "--to", true,
            "Copy full after-image extents away and mark them empty (frees the extents)");

    // Runs offline: each database is closed briefly, one at a time, and the
    // job is a no-op when nothing is pending, so the same task is safe on every night.
    public static readonly ScheduledJobKind SchemaApply =
        new("schema-apply", "schema apply all --offline --yes", null, false,
            "Apply pending schema migrations offline — backs up, then closes each database briefly (no-op when nothing is pending)");

    // Carries out an update requested from the bridge's "Update tonight" button.
    public static readonly ScheduledJobKind SchemaUpdate =
        new("schema-update", "schema update --if-requested --yes", null, false,
            "Run a schema update the bridge's Schema page requested ('Update tonight') — no-op on nights with no request");

    public static readonly ScheduledJobKind MaintenanceWatchdog =
        new("maintenance-watchdog", "maintenance watchdog", null, false,
            "Report a stale maintenance window (owner gone or lease expired) — never restarts anything");

    /// <summary>
    /// Order here is the order TypeList prints and Find searches.
    /// </summary>
    public static IReadOnlyList<ScheduledJobKind> All { get; } = new[]
    {
        Online, Offline, Config, Schema, Cleanup, AiSwitch, AiArchive, SchemaApply, SchemaUpdate,
        MaintenanceWatchdog,
    };

    public static ScheduledJobKind? Find(string? type)
    {
        if (string.IsNullOrWhiteSpace(type)) return null;
        // Types are unique, so the first match is the only one.
        return All.FirstOrDefault(j => j.Type.Equals(type.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The job that must run alongside this one. Switching an after-image
    /// extent and archiving the full ones belong together.
    /// </summary>
    public static ScheduledJobKind? Partner(ScheduledJobKind job)
    {
        // Reference equality on the static instances; a record built elsewhere with equal values
        // also compares equal, since records use value equality.
        if (job == AiSwitch) return AiArchive;
        if (job == AiArchive) return AiSwitch;
        return null;
    }

    public static string BuildArguments(ScheduledJobKind job, string logsDir, string? destination = null)
    {
        var words = job.Command;
        if (job.DestinationFlag is not null)
        {
            // Only kinds with a destination switch require one; a destination passed to any other
            // kind is ignored.
            if (string.IsNullOrWhiteSpace(destination))
                throw new ArgumentException(
                    $"'{job.Type}' writes output and needs a destination.", nameof(destination));
            words += $" {job.DestinationFlag} {Quote(destination)}";
        }
        // The job type is appended unquoted, which relies on types holding no spaces.
        return $"{words} -x -q --log-file {Quote(logsDir)} --scheduled-job {job.Type}";
    }

    // Quotes one command-line argument so that embedded quotes and trailing
    // backslashes survive standard argument parsing.
    static string Quote(string? value)
    {
        var sb = new StringBuilder("\"");
        var slashes = 0;
        foreach (var c in value ?? "")
        {
            // Backslashes are held back because their meaning depends on what follows.
            if (c == '\\') { slashes++; continue; }
            // Before a quote, each held backslash is doubled and one more escapes the quote: two
            // backslashes then a quote become five backslashes and an escaped quote.
            if (c == '"') sb.Append('\\', slashes * 2 + 1).Append('"');
            else sb.Append('\\', slashes).Append(c);
            slashes = 0;
        }
        // Trailing backslashes are doubled so they do not escape the closing quote; null quotes as
        // an empty argument.
        return sb.Append('\\', slashes * 2).Append('"').ToString();
    }

    public static string TypeList()
        => string.Join(", ", All.Select(j => j.Type));

    /// <summary>
    /// True when a task's command line runs this job.
    /// </summary>
    public static bool CommandLineRuns(string? taskCommandLine, ScheduledJobKind job)
        => !string.IsNullOrWhiteSpace(taskCommandLine)
           && taskCommandLine.Contains(job.Command, StringComparison.OrdinalIgnoreCase);

}

/// <summary>
/// The job this command was started as, and how it was triggered.
/// </summary>
public sealed record ScheduledRunIdentity(
    string JobKind,
    ScheduledJobKind? Job,
    ScheduledRunTrigger Trigger);
