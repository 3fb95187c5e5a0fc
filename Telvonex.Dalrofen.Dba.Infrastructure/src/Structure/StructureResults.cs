/*
 * Result holders for structure work: StructureStatus records one database's .st inspection
 * (missing extents, off-path directories, snapshot drift), and StructureOperationResult carries
 * each capture, repair, relocate or extend outcome.
 */
using Telvonex.Dalrofen.Dba.Core.Models;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Structure;

public class StructureStatus
{
    public string DatabaseName { get; set; } = "";
    public string StPath { get; set; } = "";
    public bool StExists { get; set; }
    public List<StructureExtent> Extents { get; set; } = new();
    public List<string> MissingExtents { get; set; } = new();
    public List<string> OffPathDirectories { get; set; } = new();
    /// <summary>
    /// Sums only extent files found on disk; missing ones add nothing.
    /// </summary>
    public long TotalBytes { get; set; }

    /// <summary>The .st is present and every declared extent path exists on disk.</summary>
    public bool IsHealthy => StExists && MissingExtents.Count == 0;

    public bool HasSnapshot { get; set; }

    /// <summary>
    /// Stays false without a snapshot; case, CRLF and trailing whitespace are ignored.
    /// </summary>
    public bool SnapshotDiffers { get; set; }
}

public class StructureOperationResult
{
    public bool Success { get; set; }
    public string DatabaseName { get; set; } = "";
    public string Detail { get; set; } = "";
}
