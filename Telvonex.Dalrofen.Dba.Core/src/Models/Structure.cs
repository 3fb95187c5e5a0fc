using System.Linq;

namespace Telvonex.Dalrofen.Dba.Core.Models;

/// <summary>
/// Parsed representation of a .st/.pst structure file.
/// Each .st typically corresponds to one database (dalrofen.st, auxiliar.st, etc.).
/// </summary>
public sealed class StructureFile
{
    /// <summary>Logical database name (base name of the file without extension).</summary>
    public string DatabaseName { get; init; } = string.Empty;

    /// <summary>Full path to the .st file.</summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>Parsed extents (.d1/.d2) and cluster definitions (.b1/.b2/.d3/.b3).</summary>
    public List<StructureExtent> Extents { get; init; } = [];

    /// <summary>Raw file lines preserved for round-trip editing.</summary>
    public List<string> RawLines { get; init; } = [];

    /// <summary>All unique extent directories, compared case-insensitively.</summary>
    public IEnumerable<string> ExtentDirectories =>
        Extents
            .Select(e => e.IsDirectoryOnly
                ? e.Path.TrimEnd('\\', '/')
                : System.IO.Path.GetDirectoryName(e.Path))
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Select(d => d!.TrimEnd('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// A single extent or cluster definition within a structure file.
/// </summary>
public sealed record StructureExtent(
    /// <summary>"d" for data area / fixed extent, "b" for application binary, etc.</summary>
    ExtentType Type,

    /// <summary>Area name (e.g., "Area n.º: 11", "Queries").</summary>
    string AreaName,

    /// <summary>Full disk path to the extent (.d1/.d2) or cluster directory entry.</summary>
    string Path,

    /// <summary>True for .d1 (fixed-size), false for .d2 (dynamic).</summary>
    bool IsFixed,

    /// <summary>Raw line from the .st file (preserved for round-trip).</summary>
    string RawLine,

    /// <summary>Line number within the .st file (1-based).</summary>
    int LineNumber,

    /// <summary>Area type specifier (e.g., "f 1024" — fixed area at block size 1024).</summary>
    string? AreaSpec = null,

    /// <summary>Extent size in blocks, or null for dynamic (.d2).</summary>
    long? SizeBlocks = null)
{
    /// <summary>True if this extent refers to a cluster directory (b1/b2) rather than a data extent.</summary>
    public bool IsDirectoryOnly => Path.EndsWith('\\') || Path.EndsWith('/') || !System.IO.Path.HasExtension(Path);
}
