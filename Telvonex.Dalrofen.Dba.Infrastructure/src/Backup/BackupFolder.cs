using System.Globalization;
using Telvonex.Dalrofen.Dba.Core.Models;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Backup;

/// <summary>
/// Small, dependency-free rules about the shape of a backupPath folder.
/// </summary>
public static class BackupFolder
{
    /// <summary>
    /// Written into a backupPath\&lt;db>\ directory at backup completion.
    /// Read back by <see cref="TakenAtUtc"/> and <see cref="ColdCopies"/>;
    /// excluded from the list of actual backup files so it never counts toward size.
    /// </summary>
    public const string MarkerFileName = ".telvonex-backup-utc";

    /// <summary>
    /// The stamp is written as round-trip "O" text in UTC so TakenAtUtc can parse it back exactly.
    /// </summary>
    public static void WriteMarker(string dir, DateTime takenUtc)
    {
        try
        {
            File.WriteAllText(
                Path.Combine(dir, MarkerFileName),
                takenUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        }
        catch
        {
            // A marker that can't be written is not worth failing over —
            // the folder's newest-file mtime is the fallback TakenAtUtc() uses.
        }
    }

    /// <summary>
    /// When a per-db backup folder was last written: the stamped marker if
    /// present, otherwise the newest file's own mtime. Null if the folder is
    /// empty and unstamped, or cannot be read.
    /// </summary>
    public static DateTime? TakenAtUtc(string dir)
    {
        try
        {
            var marker = Path.Combine(dir, MarkerFileName);
            // An unparsable marker falls through to the newest-file time instead of failing.
            if (File.Exists(marker) &&
                DateTime.TryParse(File.ReadAllText(marker).Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var stamped))
            {
                return stamped.ToUniversalTime();
            }

            // The marker is excluded here so writing it does not itself become the newest file
            // time.
            var files = Directory.GetFiles(dir).Where(f =>
                !string.Equals(Path.GetFileName(f), MarkerFileName, StringComparison.OrdinalIgnoreCase)).ToList();
            return files.Count == 0 ? null : files.Max(File.GetLastWriteTimeUtc);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Lists the backupPath\&lt;db>\ folders that hold backup files, as
    /// evidence that those databases are being backed up.
    /// </summary>
    /// <param name="backupPath">The configured, mapped backup folder.</param>
    /// <param name="databases">
    /// Only these database names are considered; any other directory directly
    /// under backupPath is ignored.
    /// </param>
    /// <returns>name, total size of the backup files in bytes, and TakenAtUtc per hit.</returns>
    public static IReadOnlyList<(string Name, long SizeBytes, DateTime TakenAtUtc)> ColdCopies(
        string backupPath, IEnumerable<string> databases)
    {
        var hits = new List<(string, long, DateTime)>();
        // A missing or blank backup path yields an empty list, not an error.
        if (string.IsNullOrWhiteSpace(backupPath) || !Directory.Exists(backupPath)) return hits;

        foreach (var name in databases)
        {
            try
            {
                // Names are combined as given, so each must be a plain folder name under
                // backupPath.
                var dir = Path.Combine(backupPath, name);
                if (!Directory.Exists(dir)) continue;

                long total = 0;
                bool any = false;
                foreach (var f in Directory.GetFiles(dir))
                {
                    if (string.Equals(Path.GetFileName(f), MarkerFileName, StringComparison.OrdinalIgnoreCase)) continue;
                    total += new FileInfo(f).Length;
                    any = true;
                }

                var takenAt = TakenAtUtc(dir);
                // Only folders holding at least one real backup file are reported; a folder with
                // only a marker is skipped.
                if (any && takenAt is { } at) hits.Add((name, total, at));
            }
            catch
            {
                // An unreadable/inaccessible backup dir contributes nothing this run.
            }
        }
        return hits;
    }
}
