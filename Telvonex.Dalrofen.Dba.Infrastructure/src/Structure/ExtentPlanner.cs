using System.Text.RegularExpressions;
using Telvonex.Dalrofen.Dba.Core.Models;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Structure;

/// <summary>
/// One new extent, worked out before a single byte is taken:
/// database + area + extent path -> the .st entry and the prostrct add file.
/// Pure - takes the .st and the database already parsed. No OpenEdge process,
/// no file writes.
/// </summary>
public static class ExtentPlanner
{
    /// <summary>
    /// 2 GB: the practical OpenEdge single-file limit. A fixed extent larger than
    /// it needs 'proutil -C enablelargefiles' first.
    /// </summary>
    public const long SmallFileLimitBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// Work one extent out. Returns the plan, or the reason there isn't one.
    /// </summary>
    public static (ExtentPlan? Plan, string? Error) Plan(
        StructureFile file,
        string? areaName,
        long? sizeBlocks,            // blocks for a FIXED extent; ignored for variable
        bool variable,               // true -> append a variable-length extent
        string? directory,           // where the new extent file lives; null = next to the last one
        int? blockSize,              // area block size in bytes, for the 2 GB warning
        Func<string, bool> pathExists)
    {
        var dataExtents = file.Extents.Where(e => e.Type == ExtentType.Data).ToList();
        if (dataExtents.Count == 0)
            return (null, "the .st declares no data extents — nothing to extend");

        var areas = dataExtents
            .Where(e => !string.IsNullOrWhiteSpace(e.AreaName))
            .Select(e => e.AreaName!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (areaName is null)
        {
            if (areas.Count != 1)
                return (null, "--area is required; this database has "
                    + $"{areas.Count} data areas: " + string.Join(", ", areas));
            areaName = areas[0];
        }
        else if (!areas.Contains(areaName, StringComparer.OrdinalIgnoreCase))
        {
            return (null, "no data area named '" + areaName + "' — this database has: "
                + string.Join(", ", areas));
        }
        // Takes the casing the .st uses, so a name passed as "data" still matches and the plan
        // reports the area as declared.
        areaName = areas.First(a => string.Equals(a, areaName, StringComparison.OrdinalIgnoreCase));

        var areaExtents = dataExtents
            .Where(e => string.Equals(e.AreaName, areaName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Extents keep .st order, so the last one is the area's tail, and its spec and size are
        // the ones inherited.
        var last = areaExtents[^1];
        if (string.IsNullOrWhiteSpace(last.AreaSpec))
            return (null, "the .st gives no area specification for '" + areaName
                + "' — prostrct add needs the area number and records-per-block");

        var warnings = new List<string>();

        if (variable)
        {
            if (areaExtents.Any(e => !e.IsFixed))
                return (null, "'" + areaName + "' already has a variable-length extent, "
                    + "and OpenEdge allows only one per area — add a fixed extent instead");
            sizeBlocks = null;
        }
        else
        {
            // A fixed extent with no --size copies the last extent's size, so the area keeps
            // growing in equal steps.
            sizeBlocks ??= last.SizeBlocks;
            // A variable-length tail has no size of its own, so this also stops an inherited null
            // here.
            if (sizeBlocks is null or <= 0)
                return (null, !last.IsFixed
                    ? "'" + areaName + "' ends in a variable-length extent, so it already "
                      + "grows on demand — it needs no extending unless the disk or the "
                      + "2 GB file limit is the constraint. Pass --size <blocks> to add "
                      + "a fixed extent anyway."
                    : "--size <blocks> is required: '" + areaName
                      + "' declares no extent size to inherit");

            if (!last.IsFixed)
                warnings.Add("the last extent of '" + areaName + "' is variable-length, and "
                    + "OpenEdge requires that one to stay last — prostrct will likely refuse "
                    + "a fixed extent after it, and the area can already grow on its own");

            // With no block size known the 2 GB check is skipped and no warning is given, rather
            // than guessing a size.
            long? bytes = blockSize is int bs ? sizeBlocks.Value * bs : null;
            // Worked number: 600000 blocks x 4096 bytes = 2457600000, which is above 2147483648
            // and warns.
            if (bytes is > SmallFileLimitBytes)
                warnings.Add($"{sizeBlocks.Value} blocks x {blockSize} bytes exceeds the 2 GB "
                    + "single-file limit — the database needs 'proutil <db> -C enablelargefiles' "
                    + "first or the extent cannot be formatted");
        }

        // Trailing separators are stripped so the later directory comparison treats "X\" and "X"
        // as the same place.
        var dir = (directory ?? DirectoryOf(last) ?? "").TrimEnd('\\', '/');
        if (string.IsNullOrWhiteSpace(dir))
            return (null, "could not work out where to put the extent — pass --to <directory>");

        var path = NextExtentPath(file, dataExtents, dir, pathExists);

        // Compared case-insensitively, so the same directory written in different case gives no
        // warning.
        if (!string.Equals(dir, (DirectoryOf(last) ?? "").TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
            warnings.Add("the new extent goes to " + dir + ", not beside the area's existing "
                + "extents — a cold backup that globs one directory will miss it");

        // An unquoted path would end at its first space when the .st is read back, so such paths
        // are quoted.
        var quoted = path.Contains(' ') ? "\"" + path + "\"" : path;
        // No size means variable-length, so the " f <blocks>" suffix is left off.
        var stLine = sizeBlocks is null
            ? $"d {last.AreaSpec} {quoted}"
            : $"d {last.AreaSpec} {quoted} f {sizeBlocks.Value}";

        return (new ExtentPlan(
            file.DatabaseName,
            areaName,
            last.AreaSpec!,
            path,
            sizeBlocks,
            stLine + Environment.NewLine,
            warnings), null);
    }

    // ---------------------------------------------------------------------

    /// <summary>
    /// The next unused name in <paramref name="file"/>'s own numbering: one
    /// above the highest .d number among the data extents, skipping names the
    /// .st or the disk already hold.
    /// </summary>
    private static string NextExtentPath(
        StructureFile file,
        List<StructureExtent> dataExtents,
        string directory,
        Func<string, bool> pathExists)
    {
        // Numbering counts every data extent, not only this area's, because all .d files share the
        // database name in one sequence.
        var highest = 0;
        foreach (var e in dataExtents)
        {
            var m = DataSuffix.Match(e.Path);
            if (m.Success && int.TryParse(m.Groups["n"].Value, out var n) && n > highest)
                highest = n;
        }

        // Holds every extent type, so a name already taken by a before-image or other line is
        // skipped too.
        var used = new HashSet<string>(file.Extents.Select(e => e.Path), StringComparer.OrdinalIgnoreCase);

        // No upper bound: this ends only when a name is free in both the .st and on disk, so
        // pathExists must return false for some n.
        for (var n = highest + 1; ; n++)
        {
            // Worked number: highest .d7 with .d8 already on disk gives "<db>.d9".
            var candidate = Path.Combine(directory, $"{file.DatabaseName}.d{n}");
            if (!used.Contains(candidate) && !pathExists(candidate))
                return candidate;
        }
    }

    /// <summary>
    /// A directory-only extent's .Path is the directory itself; a file extent's
    /// is the file. Returns the directory the extent lives in.
    /// </summary>
    private static string? DirectoryOf(StructureExtent extent)
        => extent.IsDirectoryOnly
            ? extent.Path
            : Path.GetDirectoryName(extent.Path);

    /// <summary>
    /// Names without a trailing .d&lt;number&gt; do not count toward the highest number.
    /// </summary>
    private static readonly Regex DataSuffix = new(
        @"\.d(?<n>\d+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // ---------------------------------------------------------------------
    // Area block sizes, read from `proutil -C dbanalys`.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Block size per area name, from `proutil &lt;db&gt; -C dbanalys`.
    /// Lines without "Area Name:" are skipped; the name runs to the first comma
    /// and the size is the number after "Block Size".
    /// </summary>
    public static Dictionary<string, int> ParseBlockSizes(IEnumerable<string> lines)
    {
        var sizes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            var at = line.IndexOf("Area Name:", StringComparison.OrdinalIgnoreCase);
            if (at < 0)
                continue;

            var rest = line[(at + "Area Name:".Length)..].Trim();
            var comma = rest.IndexOf(',');
            // A comma at index 0 would leave an empty name, so the whole rest is kept and the
            // empty-name check skips the line.
            var name = (comma > 0 ? rest[..comma] : rest).Trim();
            if (name.Length == 0)
                continue;

            // Searched in the text after "Area Name:", so a block size printed before the name is
            // not seen.
            var m = Regex.Match(rest, @"Block Size\s+(?<size>\d+)", RegexOptions.IgnoreCase);
            // A later line for the same area overwrites an earlier one.
            if (m.Success && int.TryParse(m.Groups["size"].Value, out var size))
                sizes[name] = size;
        }

        return sizes;
    }
}
