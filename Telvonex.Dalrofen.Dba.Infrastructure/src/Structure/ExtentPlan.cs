namespace Telvonex.Dalrofen.Dba.Infrastructure.Structure;

/// <summary>
/// One new extent, worked out before anything is taken: the database, the area
/// it lands in, the file it becomes, and the lines that go into prostrct add.
/// Produced by <see cref="ExtentPlanner.Plan"/> from a parsed .st - no OpenEdge
/// process, no file writes.
/// </summary>
public sealed record ExtentPlan(
    string DatabaseName,
    string AreaName,
    string AreaSpec,         // the area's quoted name and numbers, as the .st gives them
    string ExtentPath,       // where the new extent's .d will live
    long? SizeBlocks,        // null = variable-length
    string AddStContent,     // the lines handed to prostrct add
    IReadOnlyList<string> Warnings)
{
    /// <summary>Size in bytes, for the 2 GB check. Null for a variable-length extent.</summary>
    public long? FixedBytes(int? blockSize) => SizeBlocks is long s && blockSize is int b ? s * b : null;
}
