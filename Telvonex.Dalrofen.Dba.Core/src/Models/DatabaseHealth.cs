/*
 * Snapshot of one database's health: reachability, users, buffer hit rate, locks, before-image
 * size and per-area usage, which together feed HasConcerns.
 */
namespace Telvonex.Dalrofen.Dba.Core.Models;

public class DatabaseHealth
{
    public string DatabaseName { get; set; } = string.Empty;
    public bool Reachable { get; set; }
    public string? Error { get; set; }

    public int ConnectedUsers { get; set; }
    public int MaxUsers { get; set; }
    public double BufferHitPercent { get; set; }
    public long LockEntries { get; set; }
    public long BeforeImageBytes { get; set; }
    public bool AfterImagingEnabled { get; set; }

    public List<AreaUsage> Areas { get; set; } = new();

    public IEnumerable<AreaUsage> AreasOfConcern =>
        Areas.Where(a => a.IsWarning || a.IsCritical).OrderByDescending(a => a.PercentUsed);

    /// <summary>
    /// A hit rate of exactly 0 counts as no reading instead of a low one, so only values above 0
    /// and below 95 flag.
    /// </summary>
    public bool BufferHitIsLow => Reachable && BufferHitPercent > 0 && BufferHitPercent < 95;

    public bool HasConcerns =>
        !Reachable || BufferHitIsLow || Areas.Any(a => a.IsWarning || a.IsCritical);
}

/// <summary>Usage of one storage area.</summary>
public sealed record AreaUsage(
    int Number,
    string Name,
    long TotalBlocks,
    long HighWater,
    int BlockSize,
    bool CanGrow = true)
{
    public double PercentUsed => TotalBlocks > 0 ? Math.Round(HighWater * 100.0 / TotalBlocks, 1) : 0;
    public long UsedBytes => HighWater * BlockSize;
    public long TotalBytes => TotalBlocks * BlockSize;
    /// <summary>
    /// An area that can grow never warns. A fixed area warns from 80 up to below 90 and is critical
    /// from 90, so 850 of 1000 blocks is 85.0 and warns.
    /// </summary>
    public bool IsWarning => !CanGrow && PercentUsed >= 80 && PercentUsed < 90;
    public bool IsCritical => !CanGrow && PercentUsed >= 90;
}
