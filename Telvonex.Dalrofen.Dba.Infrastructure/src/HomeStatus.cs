using System;
using System.Collections.Generic;
using System.Linq;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Infrastructure.Structure;

namespace Telvonex.Dalrofen.Dba.Infrastructure;

/// <summary>
/// One thing the database runner should know about, in plain words.
/// Level says how urgent it is; ActionId names the screen press Enter opens.
/// </summary>
public sealed record SystemConcern(ConcernLevel Level, string Summary, string ActionId);

/// <summary>
/// One plain fact for the health list — a label, a value, and whether the
/// value belongs in red (the database would see a row as trouble).
/// </summary>
public sealed record StatusRow(string Label, string Value, bool Unhealthy = false);

/// <summary>
/// The whole of the main screen's words, already decided: the headline, the
/// problems in most-urgent-first order, and the health rows. No terminal, no
/// data access — which is what makes the words unit-testable.
/// </summary>
public sealed record HomeStatus(
    string Headline,
    IReadOnlyList<SystemConcern> Concerns,
    IReadOnlyList<StatusRow> Rows,
    bool PartiallyChecked)
{
    /// <summary>True when nothing at all needs a glance.</summary>
    public bool AllWell => Concerns.Count == 0;

    /// <summary>True when something is actually wrong, as opposed to worth a look.</summary>
    public bool HasProblem => Concerns.Any(c => c.Level == ConcernLevel.Problem);
}

/// <summary>
/// Writes the main screen's sentences.
/// </summary>
public static class HomeStatusBuilder
{
    private const double LowDiskPercent = 10;

    public static HomeStatus Build(DashboardSnapshot snap, DateTime nowUtc)
    {
        var concerns = new List<SystemConcern>();

        // A snapshot that failed to load gets no rows and no other concerns; the error text itself
        // is the only problem, with no screen to open.
        if (snap.Error != null)
        {
            return new HomeStatus(
                "CANNOT CHECK THE SYSTEM",
                new[] { new SystemConcern(ConcernLevel.Problem, snap.Error, "") },
                Array.Empty<StatusRow>(),
                true);
        }

        foreach (var p in snap.DownPrimaries)
            concerns.Add(new SystemConcern(ConcernLevel.Problem, p.DatabaseName.ToUpperInvariant() + " is not running", "start"));

        foreach (var b in snap.Backups.Where(b => !b.Found))
            concerns.Add(new SystemConcern(ConcernLevel.Problem, b.Database.ToUpperInvariant() + " has never been backed up", "backup"));

        // A found backup with no age counts as zero days, so it is never stale; it must be
        // strictly older than the limit, so 7.0 days against a limit of 7 is fine.
        var stale = snap.Backups
            .Where(b => b.Found && (b.AgeDays(nowUtc) ?? 0) > snap.BackupStaleAfterDays)
            .ToList();
        // Stale backups are folded into one warning that names the oldest; three stale backups of
        // 9, 12 and 15 days read "3 databases have not been backed up for up to 15 days".
        if (stale.Count > 0)
        {
            var worst = stale.OrderByDescending(b => b.AgeDays(nowUtc)).First();
            var days = (int)Math.Round(worst.AgeDays(nowUtc) ?? 0);
            concerns.Add(new SystemConcern(ConcernLevel.Warning,
                stale.Count == 1
                    ? $"{worst.Database.ToUpperInvariant()} has not been backed up for {days} days"
                    : $"{stale.Count} databases have not been backed up for up to {days} days",
                "backup"));
        }

        foreach (var ai in snap.AiStates.Where(a => a.IsCritical))
            concerns.Add(new SystemConcern(ConcernLevel.Problem, ai.DatabaseName.ToUpperInvariant() + " recovery log is full — the database will stop", "ai"));
        // Only exactly one empty slot warns here; databases already critical were reported as
        // problems above and are skipped so nothing shows twice.
        foreach (var ai in snap.AiStates.Where(a => a.Enabled && !a.IsCritical && a.EmptyCount == 1))
            concerns.Add(new SystemConcern(ConcernLevel.Warning, ai.DatabaseName.ToUpperInvariant() + " recovery log has one slot left", "ai"));

        foreach (var s in snap.Structures.Where(s => !s.IsHealthy))
            concerns.Add(new SystemConcern(ConcernLevel.Problem, s.DatabaseName.ToUpperInvariant() + " has a storage problem (missing or moved files)", "structure"));

        var watch = DashboardRollups.BuildExtentWatchList(snap.Health);
        // One critical item on the watch list raises a single problem for all of storage space;
        // otherwise any items give one warning, never both.
        if (watch.Any(i => i.Critical))
            concerns.Add(new SystemConcern(ConcernLevel.Problem, "Storage space is almost full and cannot grow by itself", "structure"));
        else if (watch.Count > 0)
            concerns.Add(new SystemConcern(ConcernLevel.Warning, "Storage space is filling up", "structure"));

        // Volumes reporting zero total size are skipped so an unreadable drive does not show as 0%
        // free; the concern has no action to open.
        foreach (var v in snap.Volumes.Where(v => v.TotalBytes > 0 && v.PercentFree < LowDiskPercent))
            concerns.Add(new SystemConcern(ConcernLevel.Warning, $"Disk {v.Path} is {v.PercentFree:0.#}% free", ""));

        // OrderBy is a stable sort, so problems come first while each level keeps its insertion
        // order: stopped databases, never backed up, full recovery log, storage, space.
        var ordered = concerns.OrderBy(c => c.Level == ConcernLevel.Problem ? 0 : 1).ToList();
        // With no database's health read (none collected, or every read refused or unreachable) the
        // storage checks could not run, so the summary is marked partial and the clear headline claims less.
        var partial = !snap.Health.Any(h => h.Reachable);
        return new HomeStatus(Headline(ordered, partial), ordered, BuildRows(snap, nowUtc, partial), partial);
    }

    private static string Headline(IReadOnlyList<SystemConcern> concerns, bool partial)
    {
        if (concerns.Count == 0)
            return partial ? "DATABASES ARE RUNNING" : "EVERYTHING IS RUNNING NORMALLY";

        var problems = concerns.Count(c => c.Level == ConcernLevel.Problem);
        // "Problems" is used only when every concern is a problem; one warning among them turns
        // the headline into "things".
        if (problems > 0 && concerns.Count == problems)
            return problems == 1 ? "1 PROBLEM NEEDS ATTENTION" : $"{problems} PROBLEMS NEED ATTENTION";
        return concerns.Count == 1 ? "1 THING NEEDS ATTENTION" : $"{concerns.Count} THINGS NEED ATTENTION";
    }

    private static List<StatusRow> BuildRows(DashboardSnapshot snap, DateTime nowUtc, bool partial)
    {
        var rows = new List<StatusRow>();

        // A tunnel having a port is not the database being up, so this row
        // counts only the databases' own ports.
        var databases = snap.Ports.Where(p => p.BrokerType == BrokerType.FourGL).ToList();
        var dbUp = databases.Count(p => p.IsOpen);
        rows.Add(new StatusRow("Databases", $"{dbUp} of {databases.Count} running", dbUp < databases.Count));

        var newest = snap.Backups
            .Where(b => b.Found && b.NewestUtc.HasValue)
            .OrderByDescending(b => b.NewestUtc)
            .FirstOrDefault();
        if (newest == null)
        {
            rows.Add(new StatusRow("Last backup", "none found", true));
        }
        else
        {
            // The count and total size cover every found backup, not only the newest one.
            var count = snap.Backups.Count(b => b.Found);
            var bytes = snap.Backups.Where(b => b.Found).Sum(b => b.Bytes);
            var age = newest.AgeDays(nowUtc) ?? 0;
            rows.Add(new StatusRow("Last backup",
                $"{Describe(newest.NewestUtc!.Value, nowUtc)} · {count} databases · {FormatBytes(bytes)}",
                age > snap.BackupStaleAfterDays));
        }

        // The volume with the least free share, so the row shows the fullest disk.
        var fullest = snap.Volumes.Where(v => v.TotalBytes > 0).OrderBy(v => v.PercentFree).FirstOrDefault();
        if (fullest != null)
        {
            rows.Add(new StatusRow("Disk space", FormatBytes(fullest.FreeBytes) + " free of " + FormatBytes(fullest.TotalBytes),
                fullest.PercentFree < LowDiskPercent));
        }

        rows.Add(RecoveryLogRow(snap));

        if (partial)
            rows.Add(new StatusRow("Storage detail", "not checked (needs password)"));

        return rows;
    }

    private static StatusRow RecoveryLogRow(DashboardSnapshot snap)
    {
        var enabled = snap.AiStates.Where(a => a.Enabled).ToList();
        if (enabled.Count == 0)
            return new StatusRow("Recovery log", "not switched on");
        // One full log among the enabled databases outweighs the spare-slot count of all the
        // others.
        if (enabled.Any(a => a.IsCritical))
            return new StatusRow("Recovery log", "FULL — databases will stop", true);

        // The row reports the worst database, so 1, 4 and 6 spare slots read as one slot left.
        var fewest = enabled.Min(a => a.EmptyCount);
        if (fewest == 1)
            return new StatusRow("Recovery log", "1 spare slot — archive now", true);
        return new StatusRow("Recovery log", $"healthy · {fewest} spare slots", fewest <= 1);
    }

    private static string Describe(DateTime whenUtc, DateTime nowUtc)
    {
        var local = whenUtc.ToLocalTime();
        // Days are counted between calendar dates in UTC while the time shown is local, so an
        // evening backup can read as "yesterday" close to midnight.
        var days = (nowUtc.Date - whenUtc.Date).Days;
        return days switch
        {
            <= 0 => $"today {local:HH:mm}",
            1 => $"yesterday {local:HH:mm}",
            < 7 => $"{local:ddd dd MMM HH:mm}",
            _ => $"{local:ddd dd MMM}",
        };
    }

    /// <summary>
    /// Units step by 1024 and show at most one decimal; 1,572,864 bytes prints "1.5 MB", and
    /// anything under 1024 prints whole bytes.
    /// </summary>
    public static string FormatBytes(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024 * 1024):0.#} TB",
        >= 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024):0.#} GB",
        >= 1024L * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        >= 1024 => $"{bytes / 1024.0:0.#} KB",
        _ => $"{bytes} B",
    };
}
