namespace Telvonex.Dalrofen.Dba.Core;

/// <summary>One area tagged with the database it belongs to. <c>Critical</c> is the
/// area's own critical flag rather than being hard-coded here.</summary>
public sealed record ExtentWatchItem(
    string Database,
    string Area,
    double PercentUsed,
    bool Critical,
    string Command);

/// <summary>One backup file: owning database, name, when, size.</summary>
public sealed record BackupFile(
    string Database,
    string FileName,
    DateTime WhenUtc,
    long Bytes,
    bool IsColdCopy = false);

/// <summary>Per-database newest-backup summary, in the shape the dashboard renders.</summary>
public sealed record BackupFreshness(
    string Database,
    bool Found,
    DateTime? NewestUtc,
    long Bytes)
{
    /// <summary>Age in days at <paramref name="nowUtc"/>; null when nothing is backed up,
    /// which the view renders as "never" rather than a number.</summary>
    public double? AgeDays(DateTime nowUtc) => NewestUtc.HasValue ? (nowUtc - NewestUtc.Value).TotalDays : null;
}

/// <summary>
/// The dashboard's extracted decisions — pure functions, no I/O.
/// </summary>
public static class DashboardRollups
{
    // ── Fresh host ──────────────────────────────────────────────────────────

    /// <summary>
    /// True for the "saved host, now disconnected" state: a database is configured
    /// (<c>dbHostPresent</c> = Settings.DbHost non-blank), but there is no overlay at
    /// all (<c>overlayExists</c> false), no overlay-backed server profile
    /// (<c>profilesExist</c> false), and no stored SQL credential
    /// (<c>credsStored</c> false).
    /// </summary>
    public static bool IsFreshHost(bool dbHostPresent, bool overlayExists, bool profilesExist, bool credsStored)
        => dbHostPresent && !overlayExists && !profilesExist && !credsStored;

    // ── Storage: extent watch list ──────────────────────────────────────────

    /// <summary>
    /// Areas at or above the warning threshold, critical first, then by percent used. The
    /// copy command is `structure extend` for the database and area.
    /// </summary>
    public static IReadOnlyList<ExtentWatchItem> BuildExtentWatchList(IEnumerable<Models.DatabaseHealth> health)
        => health
            .SelectMany(h => h.Areas
                .Where(a => a.IsWarning || a.IsCritical)
                .Select(a => new ExtentWatchItem(
                    h.DatabaseName, a.Name, a.PercentUsed, a.IsCritical,
                    $"structure extend {h.DatabaseName} --area \"{a.Name}\"")))
            .OrderByDescending(i => i.Critical)
            .ThenByDescending(i => i.PercentUsed)
            .ToList();

    // ── Backups: freshness and per-DB grouping ──────────────────────────────

    /// <summary>
    /// One row per <paramref name="databases"/> entry carrying its newest backup, or
    /// nothing found. A database with no backup returns <c>Found=false</c> explicitly
    /// rather than being omitted.
    /// </summary>
    public static IReadOnlyList<BackupFreshness> NewestBackupsPerDb(
        IEnumerable<(string FileName, long Bytes, DateTime WhenUtc)> files,
        IEnumerable<string> databases,
        IEnumerable<(string FileName, long Bytes, DateTime WhenUtc)>? coldCopies = null)
    {
        // Materialized once so the same list drives grouping and the output rows, and each
        // database yields exactly one row in its given order.
        var dbs = databases.ToList();
        var all = BackupsPerDb(files, dbs, coldCopies);

        return dbs.Select(db =>
        {
            // The first entry is the newest, because BackupsPerDb sorts each group by WhenUtc
            // descending.
            IReadOnlyList<BackupFile> backups = all[db];
            return backups is null || backups.Count == 0
                ? new BackupFreshness(db, false, null, 0L)
                : new BackupFreshness(db, true, backups[0].WhenUtc, backups[0].Bytes);
        }).ToList();
    }

    /// <summary>
    /// Group the parsed file list by owning database, newest first. A file is owned by
    /// <c>db</c> when its name before <c>.bkp</c> is exactly <c>db</c> (an online
    /// backup) or starts with <c>db_</c> (a full backup). Bare <c>db</c> online backups
    /// carry no timestamp in the name, so their date comes from the file's own WhenUtc.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<BackupFile>> BackupsPerDb(
        IEnumerable<(string FileName, long Bytes, DateTime WhenUtc)> files,
        IEnumerable<string> databases,
        IEnumerable<(string FileName, long Bytes, DateTime WhenUtc)>? coldCopies = null)
    {
        // Enumerated once here because it is walked again for every file.
        var dbs = databases.ToList();
        // Every database gets a group up front, even an empty one. This is why NewestBackupsPerDb
        // can index by name and still report Found=false.
        var groups = dbs.ToDictionary(d => d, _ => new List<BackupFile>(), StringComparer.OrdinalIgnoreCase);

        foreach (var (fileName, bytes, whenUtc) in files)
        {
            // Anything not ending in .bkp is ignored, matched case-insensitively.
            if (!fileName.EndsWith(".bkp", StringComparison.OrdinalIgnoreCase)) continue;
            var stem = fileName[..^".bkp".Length];

            // Every database is tested against every file. An undated "db_" match defers to a
            // longer configured database name that also matches the stem.
            foreach (var db in dbs)
            {
                DateTime? when = null;

                if (stem.Equals(db, StringComparison.OrdinalIgnoreCase))
                {
                    // The match is exact and case-insensitive, so "Sales.bkp" belongs to "sales".
                    when = whenUtc; // bare online backup — date off the file itself
                }
                else if (stem.StartsWith(db + "_", StringComparison.OrdinalIgnoreCase)
                         && DateTime.TryParseExact(stem[(db.Length + 1)..], "yyyyMMdd_HHmmss",
                             System.Globalization.CultureInfo.InvariantCulture,
                             System.Globalization.DateTimeStyles.None, out var parsed))
                {
                    // Full backup: the server writes its own local-time timestamp, so the
                    // filename is the truth and the mtime (which OS copies reset) is not.
                    when = DateTime.SpecifyKind(parsed, DateTimeKind.Local).ToUniversalTime();
                }
                else if (stem.StartsWith(db + "_", StringComparison.OrdinalIgnoreCase)
                         && !dbs.Any(o => o.Length > db.Length
                             && (stem.Equals(o, StringComparison.OrdinalIgnoreCase)
                                 || stem.StartsWith(o + "_", StringComparison.OrdinalIgnoreCase))))
                {
                    // The name starts with "db_" but the remainder does not parse as
                    // yyyyMMdd_HHmmss. It still counts, dated by the file's own WhenUtc,
                    // unless a longer configured database name matches the stem.
                    when = whenUtc;
                }

                // A stem that is neither exactly db nor prefixed by "db_" leaves when null and is
                // skipped.
                if (when is not null)
                    groups[db].Add(new BackupFile(db, fileName, when.Value, bytes));
            }
        }

        // Cold copies are tagged AFTER parsing, never fed through it. Their name ends
        // `YYYYMMDD_HHmmss.bkp`, the same shape as a full backup, so parsing them would
        // make them indistinguishable from a genuine hot backup. Grouping is by file NAME.
        if (coldCopies is not null)
        {
            // The key looked up is the file name, and the record's Database is also set to the
            // file name. An entry is added only when that name equals a configured database key.
            foreach (var (fileName, bytes, whenUtc) in coldCopies)
            {
                if (groups.TryGetValue(fileName, out var list))
                    list.Add(new BackupFile(fileName, fileName, whenUtc, bytes, IsColdCopy: true));
            }
        }

        // Ordering happens once at the end, after cold copies are appended, so they interleave by
        // date with parsed backups. The case-insensitive comparer is kept for callers' lookups.
        return groups.ToDictionary(
            kv => kv.Key,
            kv => (IReadOnlyList<BackupFile>)kv.Value.OrderByDescending(f => f.WhenUtc).ToList(),
            StringComparer.OrdinalIgnoreCase);
    }
}
