namespace Telvonex.Dalrofen.Dba.Core;

/// <summary>
/// One backup file that could restore one database.
///
/// <para>IO-free on purpose. The filesystem is enumerated by the caller and
/// handed in as data, which keeps every rule testable without one.</para>
/// </summary>
public sealed record RestoreCandidate(
    string Database,
    string Path,
    DateTime WhenUtc,
    long Bytes);

/// <summary>
/// What a restore would actually do, computed without side effects.
///
/// <para><see cref="Missing"/> lists the databases that have no qualifying
/// backup, so a caller can refuse to report them as restored.</para>
///
/// <para><strong><see cref="Spread"/> is reported, not enforced.</strong>
/// It is the gap between the oldest and the newest chosen backup; a large
/// spread means the databases would not be restored from the same moment.</para>
/// </summary>
public sealed record RestorePlan(
    IReadOnlyList<RestoreCandidate> Items,
    IReadOnlyList<string> Missing,
    IReadOnlyList<string> Ignored)
{
    public bool IsComplete => Missing.Count == 0;

    /// <summary>
    /// Both bounds are null on an empty plan, which is why Spread checks the count before
    /// dereferencing them.
    /// </summary>
    public DateTime? OldestUtc => Items.Count == 0 ? null : Items.Min(i => i.WhenUtc);
    public DateTime? NewestUtc => Items.Count == 0 ? null : Items.Max(i => i.WhenUtc);
    public TimeSpan Spread =>
        Items.Count == 0 ? TimeSpan.Zero : NewestUtc!.Value - OldestUtc!.Value;
    /// <summary>
    /// Zero when there are no items.
    /// </summary>
    public long TotalBytes => Items.Sum(i => i.Bytes);
}

/// <summary>
/// Resolves each requested database to the newest backup that applies to it.
///
/// <para>A <c>.bkp</c> file applies to a database when its stem is exactly the
/// database name (its time is the file's own), or when it is
/// <c>&lt;db&gt;_YYYYMMDD_HHMMSS.bkp</c> (its time is the one in the name, read
/// as the local time the backup wrote it in). Other <c>.bkp</c> files are listed as ignored.</para>
/// </summary>
public static class RestorePlanner
{
    public static RestorePlan Plan(
        IEnumerable<(string Name, string Path, long Bytes, DateTime WhenUtc)> files,
        IEnumerable<string> databases)
    {
        // Materialized once because the list is scanned for every file and again for missing and
        // items.
        var wanted = databases.ToList();
        // Case-insensitive, so "Sports" and "sports" in the request share one slot.
        var best = new Dictionary<string, RestoreCandidate>(StringComparer.OrdinalIgnoreCase);
        var ignored = new List<string>();

        foreach (var (name, path, bytes, when) in files)
        {
            // Files of any other extension are dropped silently, not listed as ignored.
            if (!name.EndsWith(".bkp", StringComparison.OrdinalIgnoreCase)) continue;

            var stem = name[..^".bkp".Length];
            var claimed = false;

            // One file can be claimed by several databases, e.g. "a_b.bkp" for database "a_b" by
            // its own time and never for "a", since "b" is not a timestamp.
            foreach (var db in wanted)
            {
                DateTime? modified = null;

                if (stem.Equals(db, StringComparison.OrdinalIgnoreCase))
                {
                    modified = when;
                }
                else if (stem.StartsWith(db + "_", StringComparison.OrdinalIgnoreCase)
                    && DateTime.TryParseExact(
                        stem[(db.Length + 1)..],
                        "yyyyMMdd_HHmmss",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeLocal
                            | System.Globalization.DateTimeStyles.AdjustToUniversal,
                        out var parsed))
                {
                    modified = parsed;
                }

                if (modified is null) continue;
                claimed = true;

                // Keep only the newest backup seen so far for this database.
                if (best.TryGetValue(db, out var existing) && modified <= existing.WhenUtc)
                    continue;

                best[db] = new RestoreCandidate(db, path, modified.Value, bytes);
            }

            if (!claimed) ignored.Add(name);
        }

        // Missing: requested databases for which no backup qualified.
        var missing = wanted.Where(db => !best.ContainsKey(db)).ToList();
        // Items follow the requested order, not backup time.
        var items = wanted.Where(best.ContainsKey).Select(db => best[db]).ToList();

        return new RestorePlan(items, missing, ignored);
    }
}
