/*
 * Models the after-imaging state of one database. Each extent carries a status string that the Is
 * properties test without regard to case. AfterImageStatus turns the extent list into counts, the
 * first Busy extent and two warning levels, and both warnings stay false while Enabled is false.
 */
namespace Telvonex.Dalrofen.Dba.Core.Models;

/// <summary>
/// A single after-imaging extent.
/// </summary>
public sealed record AiExtent(
    int Number,
    string Status,        // Empty | Busy | Full
    bool IsFixed,
    string Path,
    long SizeKb,
    long UsedKb,
    long Sequence)
{
    public bool IsEmpty => Status.Equals("Empty", StringComparison.OrdinalIgnoreCase);
    public bool IsBusy => Status.Equals("Busy", StringComparison.OrdinalIgnoreCase);
    public bool IsFull => Status.Equals("Full", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A zero-size extent reports 0 instead of dividing by zero; 750 of 1000 KB gives 75.0.
    /// </summary>
    public double PercentUsed => SizeKb > 0 ? Math.Round(UsedKb * 100.0 / SizeKb, 1) : 0;
}

public class AfterImageStatus
{
    public string DatabaseName { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public List<AiExtent> Extents { get; set; } = new();
    public bool Reachable { get; set; }
    public string? Error { get; set; }

    public int EmptyCount => Extents.Count(e => e.IsEmpty);
    public int FullCount => Extents.Count(e => e.IsFull);
    public AiExtent? Busy => Extents.FirstOrDefault(e => e.IsBusy);

    /// <summary>True when no Empty (spare) extent is left.</summary>
    public bool IsCritical => Enabled && EmptyCount == 0;
    /// <summary>
    /// One spare extent left is low and none is critical, so the two never hold together.
    /// </summary>
    public bool IsLow => Enabled && EmptyCount == 1;

    /// <summary>Full extents awaiting archive.</summary>
    public IEnumerable<AiExtent> AwaitingArchive => Extents.Where(e => e.IsFull);
}
