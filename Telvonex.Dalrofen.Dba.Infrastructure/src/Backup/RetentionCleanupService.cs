using System.Globalization;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Microsoft.Extensions.Logging;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Backup;

/// <summary>
/// One backup that retention may keep or delete: a probkup file, or a cold-copy folder
/// (backupPath\&lt;db&gt;\ holding the database files).
/// </summary>
/// <param name="Path">The file or folder.</param>
/// <param name="Database">The database it backs up.</param>
/// <param name="WhenUtc">When it was taken.</param>
/// <param name="Bytes">Its size on disk.</param>
/// <param name="IsDirectory">True for a cold-copy folder.</param>
public sealed record BackupCandidate(string Path, string Database, DateTime WhenUtc, long Bytes, bool IsDirectory);

/// <summary>
/// Prunes a backup folder by a <see cref="RetentionPolicy"/> (GFS — Grandfather–Father–Son):
/// per database, the newest backup of each of the last <c>KeepDaily</c> days, of the last
/// <c>KeepWeekly</c> ISO weeks and of the last <c>KeepMonthly</c> months that hold a backup is
/// kept; the rest goes. Periods are counted in local time, as the backups are named.
/// </summary>
public class RetentionCleanupService
{
    private readonly RetentionPolicy _policy;
    private readonly ILogger<RetentionCleanupService> _logger;

    public RetentionCleanupService(RetentionPolicy policy, ILogger<RetentionCleanupService> logger)
    {
        _policy = policy;
        _logger = logger;
    }

    /// <summary>
    /// Sorts the backups in <paramref name="dir"/> into what the policy deletes and keeps,
    /// deleting nothing. Files are recognised by the same naming rules as the dashboard
    /// (<see cref="DashboardRollups.BackupsPerDb"/>), cold copies by <see cref="BackupFolder"/>.
    /// </summary>
    /// <param name="dir">The backup folder.</param>
    /// <param name="databases">The databases to prune; null means every known one.</param>
    /// <param name="known">Every database of the site. A backup another database keeps is never deleted,
    /// even when its name also matches one of <paramref name="databases"/>.</param>
    /// <returns>The candidates to delete and to keep, and a Spectre-markup summary.</returns>
    public (IReadOnlyList<BackupCandidate> toDelete, IReadOnlyList<BackupCandidate> toKeep, string presentation) Analyze(
        string dir, string[]? databases, string[] known)
    {
        var targets = (databases is { Length: > 0 } ? databases : known).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (!Directory.Exists(dir))
            return ([], [], $"No backup folder at {Escape(dir)}.");

        var all = targets.Union(known, StringComparer.OrdinalIgnoreCase).ToList();
        var files = new DirectoryInfo(dir).GetFiles("*.bkp").Select(f => (f.Name, f.Length, f.LastWriteTimeUtc));
        var cold = BackupFolder.ColdCopies(dir, all).Select(c => (c.Name, c.SizeBytes, c.TakenAtUtc));
        var groups = DashboardRollups.BackupsPerDb(files, all, cold);

        var toDelete = new List<BackupCandidate>();
        var toKeep = new List<BackupCandidate>();
        var lines = new List<string>();
        foreach (var db in targets)
        {
            // The rollup also counts "a_b_<stamp>.bkp" for "a" (dated by its file time). Such a file
            // belongs to the longer name it matches, so it is never one of a's backups here.
            var backups = groups[db].Where(b => b.IsColdCopy || !all.Any(o =>
                o.Length > db.Length && o.StartsWith(db + "_", StringComparison.OrdinalIgnoreCase)
                && (b.FileName.StartsWith(o + "_", StringComparison.OrdinalIgnoreCase)
                    || b.FileName.Equals(o + ".bkp", StringComparison.OrdinalIgnoreCase)))).ToList();
            var keep = Keep(backups);
            foreach (var b in backups)
                (keep.Contains(b) ? toKeep : toDelete).Add(new BackupCandidate(PathOf(dir, b), db, b.WhenUtc, b.Bytes, b.IsColdCopy));
            lines.Add($"{Escape(db)}: {backups.Count} backup(s) — keep {keep.Count}, delete {backups.Count - keep.Count}");
        }

        lines.Add($"{toDelete.Count} to delete ({HomeStatusBuilder.FormatBytes(toDelete.Sum(c => c.Bytes))}), {toKeep.Count} kept.");
        return (toDelete, toKeep, string.Join(Environment.NewLine, lines));
    }

    /// <summary>Deletes the candidates; one that cannot be deleted is logged and skipped.</summary>
    /// <returns>How many were deleted and how many bytes that freed.</returns>
    public Task<(int deleted, long bytesFreed)> DeleteAsync(IReadOnlyList<BackupCandidate> candidates) => Task.Run(() =>
    {
        int deleted = 0;
        long freed = 0;
        foreach (var c in candidates)
        {
            try
            {
                if (c.IsDirectory)
                {
                    long bytes = Directory.EnumerateFiles(c.Path, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
                    Directory.Delete(c.Path, recursive: true);
                    freed += bytes;
                }
                else
                {
                    long bytes = new FileInfo(c.Path).Length;
                    File.Delete(c.Path);
                    freed += bytes;
                }
                deleted++;
                _logger.LogInformation("Retention deleted {Path}", c.Path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Retention could not delete {Path}", c.Path);
            }
        }
        return (deleted, freed);
    });

    /// <summary>The backups of one database the policy keeps (newest first in, any order out).</summary>
    private HashSet<BackupFile> Keep(IReadOnlyList<BackupFile> newestFirst)
    {
        var keep = new HashSet<BackupFile>();
        KeepNewestPer(newestFirst, _policy.KeepDaily, d => d.ToString("yyyyMMdd", CultureInfo.InvariantCulture), keep);
        KeepNewestPer(newestFirst, _policy.KeepWeekly, d => $"{ISOWeek.GetYear(d)}W{ISOWeek.GetWeekOfYear(d)}", keep);
        KeepNewestPer(newestFirst, _policy.KeepMonthly, d => d.ToString("yyyyMM", CultureInfo.InvariantCulture), keep);
        return keep;
    }

    /// <summary>For the newest <paramref name="count"/> periods that hold a backup, keeps that period's newest.</summary>
    private static void KeepNewestPer(IReadOnlyList<BackupFile> newestFirst, int count, Func<DateTime, string> period, HashSet<BackupFile> keep)
    {
        var seen = new HashSet<string>();
        foreach (var b in newestFirst)
        {
            if (seen.Count >= count) break;
            if (seen.Add(period(b.WhenUtc.ToLocalTime()))) keep.Add(b);
        }
    }

    private static string PathOf(string dir, BackupFile b) => System.IO.Path.Combine(dir, b.FileName);

    private static string Escape(string text) => text.Replace("[", "[[").Replace("]", "]]");
}
