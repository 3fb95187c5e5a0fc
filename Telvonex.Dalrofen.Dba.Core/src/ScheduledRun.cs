namespace Telvonex.Dalrofen.Dba.Core;

/// <summary>
/// Recognises a Task Scheduler invocation and maps it onto the scheduled-job definition it runs.
///
/// Two trigger forms are recognised, and both resolve to the same definition:
///
/// • Marker form: <c>--scheduled-job &lt;type&gt;</c> (or <c>--scheduled-job=&lt;type&gt;</c>)
///                names the definition directly.
///
/// • Legacy form: <c>-x rebuild -q …</c>, matched against the command each known job composes.
///
/// The recognition is deliberately pure so every caller agrees on one definition of
/// "this launch is Task Scheduler's".
/// </summary>
public static class ScheduledRun
{
    /// <summary>Argument that names the scheduled-job definition directly.</summary>
    public const string MarkerFlag = "--scheduled-job";

    /// <summary>
    /// Returns null when nothing marks the launch as scheduled; an explicit marker wins over the
    /// legacy command-line match even if both are present.
    /// </summary>
    public static ScheduledRunIdentity? Detect(IReadOnlyList<string>? args)
    {
        if (args == null || args.Count == 0)
        {
            return null;
        }

        var markerValue = MarkerValue(args);
        if (markerValue != null)
        {
            var definition = ScheduledJobs.Find(markerValue);
            // An unknown marker value still yields an identity, with a null definition and the
            // type trimmed and lower-cased, so callers can report which job was asked for.
            return new ScheduledRunIdentity(definition?.Type ?? markerValue.Trim().ToLowerInvariant(),
                definition, ScheduledRunTrigger.Marker);
        }

        // Exact match or "flag=value" only, ordinal, so "-xq" or "-X" does not count as "-x".
        bool Has(string flag) => args.Any(a => a == flag || a.StartsWith(flag + "=", StringComparison.Ordinal));

        // Both -x/--execute (no hidden preview) and the exact verb + log-file pair the wizard composes.
        if (!Has("-x") && !Has("--execute"))
        {
            return null;
        }
        if (!Has("-q") || !Has("--log-file"))
        {
            return null;
        }

        // Joining on spaces loses the original quoting, so a job command containing a quoted
        // argument with spaces can still match only by this flattened text.
        var line = string.Join(' ', args);
        // Longest command first, so a job whose command is a prefix of another's (say "a b" and "a
        // b c") never claims the longer one's launch.
        var legacy = ScheduledJobs.All
            .OrderByDescending(j => j.Command.Length)
            .FirstOrDefault(j => line.StartsWith(j.Command + " ", StringComparison.OrdinalIgnoreCase));

        return legacy == null
            ? null
            : new ScheduledRunIdentity(legacy.Type, legacy, ScheduledRunTrigger.LegacyCommandLine);
    }

    /// <summary>The job-type token following <see cref="MarkerFlag"/>, or <c>--scheduled-job=value</c>.</summary>
    private static string? MarkerValue(IReadOnlyList<string> args)
    {
        for (var i = 0; i < args.Count; i++)
        {
            var a = args[i];

            if (a == MarkerFlag)
            {
                // A following token that starts with '-' is another flag, not a type, so
                // "--scheduled-job --x" gives null rather than "--x".
                return i + 1 < args.Count && !args[i + 1].StartsWith('-') && !string.IsNullOrWhiteSpace(args[i + 1])
                    ? args[i + 1]
                    : null;
            }

            // The first marker occurrence decides; later ones are ignored even when the first is
            // empty.
            if (a.StartsWith(MarkerFlag + "=", StringComparison.Ordinal))
            {
                var value = a[(MarkerFlag.Length + 1)..];
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }
        return null;
    }

    /// <summary>
    /// The cluster members to act on for a per-DB job: cluster databases named among the arguments
    /// narrow it, otherwise the whole cluster is the scope.
    /// </summary>
    public static IReadOnlyList<string> Databases(IReadOnlyList<string> args, IReadOnlyList<string> cluster) =>
        cluster.Where(db => args.Any(a => a.Equals(db, StringComparison.OrdinalIgnoreCase))).ToList() is var targeted && targeted.Count > 0
            ? targeted
            : cluster.ToList();

    /// <summary>
    /// The most useful one-line summary of why a run failed, pulled from the tail of its own log.
    /// Logger lines already carry their severity glyph, so an error line reads straight through.
    /// </summary>
    public static string FailureSummary(IEnumerable<string> recentOutput, int exitCode)
    {
        // A null sequence or null lines are tolerated; blank lines are dropped before choosing, so
        // a trailing empty line never becomes the reason.
        var lines = (recentOutput ?? Array.Empty<string>()).Select(l => l?.Trim() ?? string.Empty).Where(l => l.Length > 0).ToList();

        // Prefer the last line that reads as an error; fall back to whatever came last at all.
        bool ReadsAsError(string l) => l.StartsWith('✗')
            || l.Contains("error", StringComparison.OrdinalIgnoreCase)
            || l.Contains("exception", StringComparison.OrdinalIgnoreCase)
            || l.Contains("failed", StringComparison.OrdinalIgnoreCase);

        var reason = lines.LastOrDefault(ReadsAsError) ?? lines.LastOrDefault();
        // Only the leading glyph is stripped; e.g. exit code 2 with "✗ Login failed" gives "Exited
        // with code 2: Login failed".
        var summary = reason == null ? $"Exited with code {exitCode}." : $"Exited with code {exitCode}: {reason.TrimStart('✗').Trim()}";
        // At most 500 characters: 499 kept plus the ellipsis.
        return summary.Length <= MaxFailureSummaryLength ? summary : summary[..(MaxFailureSummaryLength - 1)] + "…";
    }

    private const int MaxFailureSummaryLength = 500;
}
