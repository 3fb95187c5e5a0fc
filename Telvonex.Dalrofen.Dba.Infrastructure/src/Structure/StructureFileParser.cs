using System.Text;
using System.Text.RegularExpressions;
using Telvonex.Dalrofen.Dba.Core.Models;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Structure;

/// <summary>
/// Reads and writes a database's structure description file - the <c>.st</c> that
/// <c>prostrct add &lt;db&gt; &lt;file&gt;</c> consumes.
///
/// <see cref="Rewrite"/> keeps every line it does not touch as it was, so
/// comments and hand-made layout survive a relocation.
/// </summary>
public static class StructureFileParser
{
    /// <summary>The leading "area-name": spec that introduces a d/a line's extents.</summary>
    private static readonly Regex AreaSpec = new(
        @"^""(?<area>[^""]+)""\s*(?::\s*[\d,;]+)?",
        RegexOptions.Compiled);

    public static StructureFile Parse(string stPath)
    {
        var lines = File.ReadAllLines(stPath).ToList();
        return ParseLines(Path.GetFileNameWithoutExtension(stPath), stPath, lines);
    }

    public static StructureFile ParseLines(string databaseName, string stPath, List<string> lines)
    {
        var file = new StructureFile
        {
            DatabaseName = databaseName,
            Path = stPath,
            RawLines = lines
        };

        for (var i = 0; i < lines.Count; i++)
        {
            var extent = ParseLine(lines[i], i + 1);
            if (extent is not null)
                file.Extents.Add(extent);
        }

        return file;
    }

    /// <summary>Parse one line. Returns null for blanks, comments and lines without a path.</summary>
    public static StructureExtent? ParseLine(string rawLine, int lineNumber)
    {
        var line = rawLine.Trim();
        // Leading whitespace is trimmed first, so an indented '#' still marks a comment.
        if (line.Length == 0 || line.StartsWith('#'))
            return null;

        // The first character is the extent type, case-insensitive; any other letter is kept as
        // Other, not rejected.
        var type = char.ToLowerInvariant(line[0]) switch
        {
            'b' => ExtentType.BeforeImage,
            'd' => ExtentType.Data,
            'a' => ExtentType.AfterImage,
            't' => ExtentType.TransactionLog,
            _ => ExtentType.Other
        };

        // Whitespace after the type letter is optional, so "d"area"" and "d "area"" read the same.
        var rest = line.Length > 1 ? line[1..].TrimStart() : "";
        if (rest.Length == 0)
            return null;

        string? areaName = null;
        string? areaSpec = null;

        // The area spec is optional; without it areaName and areaSpec stay null and the whole rest
        // is the path.
        var specMatch = AreaSpec.Match(rest);
        if (specMatch.Success)
        {
            areaName = specMatch.Groups["area"].Value;
            areaSpec = specMatch.Value.Trim();
            rest = rest[specMatch.Length..].TrimStart();
        }

        var (path, isFixed, sizeBlocks) = ExtractPath(rest);
        if (string.IsNullOrWhiteSpace(path))
            return null;

        return new StructureExtent(type, areaName, path, isFixed, rawLine, lineNumber, areaSpec, sizeBlocks);
    }

    /// <summary>
    /// Split an extent's tail into its path and, when fixed, its size in blocks.
    /// A quoted path may contain spaces; an unquoted one runs to the first space.
    /// </summary>
    private static (string Path, bool IsFixed, long? SizeBlocks) ExtractPath(string rest)
    {
        rest = rest.Trim();
        if (rest.Length == 0)
            return ("", false, null);

        string path;
        string remainder;
        if (rest[0] == '"')
        {
            var end = rest.IndexOf('"', 1);
            // An unclosed quote gives the rest with quotes trimmed, treated as variable with no
            // size.
            if (end < 0)
                return (rest.Trim('"'), false, null);

            path = rest[1..end];
            remainder = rest[(end + 1)..];
        }
        else
        {
            var space = rest.IndexOf(' ');
            if (space < 0)
            {
                path = rest;
                remainder = "";
            }
            else
            {
                path = rest[..space];
                // The remainder keeps its leading space so the \b match before "f" has a boundary.
                remainder = rest[space..];
            }
        }

        // fixed extents read " f <blocks>"
        var fixedMatch = Regex.Match(remainder, @"\bf\s+(?<blocks>\d+)", RegexOptions.IgnoreCase);
        // A bare "f" with no number still marks the extent fixed, with a null size.
        var fixedKeyword = fixedMatch.Success || Regex.IsMatch(remainder, @"\bf\b", RegexOptions.IgnoreCase);

        long? size = fixedMatch.Success && long.TryParse(fixedMatch.Groups["blocks"].Value, out var blocks)
            ? blocks
            : null;

        return (path.Trim(), fixedKeyword, size);
    }

    /// <summary>
    /// Rewrite extent paths that sit under <paramref name="oldDirectory"/> so
    /// they sit under <paramref name="newDirectory"/>, leaving every other line
    /// untouched. If <paramref name="oldDirectory"/> is null, every extent
    /// path is rewritten. Returns the new .st content and how many lines changed.
    /// </summary>
    public static (string Content, int Changed) Rewrite(StructureFile file, string newDirectory, string? oldDirectory = null)
    {
        var target = newDirectory.TrimEnd('\\', '/');
        var source = oldDirectory?.TrimEnd('\\', '/');
        var changed = 0;
        // A copy, so the parsed file's RawLines stay as read.
        var lines = new List<string>(file.RawLines);

        foreach (var extent in file.Extents)
        {
            // Directories are compared without trailing separators, matching how target and source
            // were trimmed.
            var current = extent.IsDirectoryOnly
                ? extent.Path.TrimEnd('\\', '/')
                : Path.GetDirectoryName(extent.Path)?.TrimEnd('\\', '/') ?? "";
            if (source is not null && !string.Equals(current, source, StringComparison.OrdinalIgnoreCase))
                continue;

            var moved = extent.IsDirectoryOnly
                ? target + "\\"
                : Path.Combine(target, Path.GetFileName(extent.Path));
            // Extents already at the target are not counted as changed.
            if (string.Equals(moved, extent.Path, StringComparison.OrdinalIgnoreCase))
                continue;

            var index = extent.LineNumber - 1;
            // Line numbers are 1-based from ParseLines; one outside the stored lines is skipped,
            // not an error.
            if (index < 0 || index >= lines.Count)
                continue;

            // Replaces only the first match, so a path repeated on the line is changed once.
            lines[index] = ReplaceFirst(lines[index], extent.Path, moved);
            changed++;
        }

        var content = new StringBuilder();
        // AppendLine uses the platform newline, so the written line endings may differ from the
        // file as read.
        foreach (var line in lines)
            content.AppendLine(line);

        return (content.ToString(), changed);
    }

    private static string ReplaceFirst(string haystack, string needle, string replacement)
    {
        var at = haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase);
        return at < 0
            ? haystack
            : haystack[..at] + replacement + haystack[(at + needle.Length)..];
    }
}
