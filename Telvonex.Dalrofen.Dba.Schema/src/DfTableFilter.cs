using System.Text;
using System.Text.RegularExpressions;

namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>
/// Carves a .df into per-table (or table + selected-fields) statement subsets — used to
/// produce a deployable sub-.df for a change deliverable.
/// Purely textual: no live connection required, so it can run against any .df file.
/// </summary>
public static class DfTableFilter
{
    /// <summary>
    /// Unlike StatementType, UPDATE FIELD also starts a segment, so it is never absorbed into the
    /// statement before it.
    /// </summary>
    private static readonly Regex StatementStart = new(
        @"^(ADD\s+(TABLE|FIELD|INDEX|SEQUENCE)|UPDATE\s+FIELD)\b",
        RegexOptions.IgnoreCase | RegexOptions.Multiline);

    private static readonly Regex TableName = new(
        @"ADD\s+TABLE\s+""([^""]+)""", RegexOptions.IgnoreCase);
    private static readonly Regex FieldOwner = new(
        @"ADD\s+FIELD\s+""[^""]+""\s+OF\s+""([^""]+)""", RegexOptions.IgnoreCase);
    private static readonly Regex IndexOwner = new(
        @"ADD\s+INDEX\s+""[^""]+""\s+ON\s+""([^""]+)""", RegexOptions.IgnoreCase);
    private static readonly Regex UpdateFieldOwner = new(
        @"UPDATE\s+FIELD\s+""[^""]+""\s+OF\s+""([^""]+)""", RegexOptions.IgnoreCase);
    private static readonly Regex StatementType = new(
        @"^ADD\s+(TABLE|FIELD|INDEX|SEQUENCE)\b",
        RegexOptions.IgnoreCase | RegexOptions.Multiline);
    private static readonly Regex FieldName = new(
        @"ADD\s+FIELD\s+""([^""]+)""", RegexOptions.IgnoreCase);
    private static readonly Regex IndexName = new(
        @"ADD\s+INDEX\s+""([^""]+)""", RegexOptions.IgnoreCase);
    /// <summary>
    /// This removes a whole line including its line break; a POSITION or ORDER line at the very end
    /// of the text, with no newline after it, stays in.
    /// </summary>
    private static readonly Regex PositionOrOrderLine = new(
        @"^[ \t]*(POSITION|ORDER)[ \t]+\d+[ \t]*\r?\n",
        RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>
    /// Table whose statements are always kept by <see cref="Filter"/>, even when not
    /// asked for, and which <see cref="ListTables"/> leaves out.
    /// </summary>
    public const string AlwaysKeepTable = "SchemaVersion";

    /// <summary>
    /// All statements owned by <paramref name="table"/>: its ADD TABLE block, plus any
    /// ADD FIELD / ADD INDEX or UPDATE FIELD statement naming it. Comment banner lines
    /// before a statement's ADD keyword are stripped, and each statement is followed by
    /// a blank line.
    /// </summary>
    public static string ExtractTable(string dfContent, string table)
    {
        var (_, segments) = Segments(dfContent);
        var sb = new StringBuilder();
        foreach (var (segment, owner) in segments)
        {
            // Segments without an owner have Owner equal to string.Empty, so they only match when
            // an empty table name is asked for.
            if (!owner.Equals(table, StringComparison.OrdinalIgnoreCase)) continue;
            AppendStatement(sb, StripBannerComments(segment));
        }
        return sb.ToString();
    }

    /// <summary>
    /// ADD FIELD statements for the given field names on <paramref name="table"/>.
    /// POSITION and ORDER lines are stripped from them.
    /// </summary>
    public static string ExtractFields(string dfContent, string table, IEnumerable<string> fieldNames)
        => ExtractStatements(dfContent, table, "FIELD", FieldName, fieldNames, stripPosition: true);

    /// <summary>
    /// ADD INDEX statements for the given index names on <paramref name="table"/>.
    /// </summary>
    public static string ExtractIndexes(string dfContent, string table, IEnumerable<string> indexNames)
        => ExtractStatements(dfContent, table, "INDEX", IndexName, indexNames, stripPosition: false);

    private static string ExtractStatements(string dfContent, string table, string type,
        Regex nameRegex, IEnumerable<string> names, bool stripPosition)
    {
        var wanted = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        var (_, segments) = Segments(dfContent);
        var sb = new StringBuilder();
        foreach (var (segment, owner) in segments)
        {
            if (!owner.Equals(table, StringComparison.OrdinalIgnoreCase)) continue;
            var typeMatch = StatementType.Match(segment);
            // Because StatementType only knows ADD statements, UPDATE FIELD segments are never
            // extracted here.
            if (!typeMatch.Success || !typeMatch.Groups[1].Value.Equals(type, StringComparison.OrdinalIgnoreCase))
                continue;
            var nameMatch = nameRegex.Match(segment);
            if (!nameMatch.Success || !wanted.Contains(nameMatch.Groups[1].Value))
                continue;
            var content = StripBannerComments(segment);
            if (stripPosition) content = PositionOrOrderLine.Replace(content, string.Empty);
            AppendStatement(sb, content);
        }
        return sb.ToString();
    }

    private static void AppendStatement(StringBuilder sb, string statement)
        => sb.Append(statement.TrimEnd()).Append("\n\n");

    /// <summary>
    /// Cut everything before the first ADD TABLE/FIELD/INDEX/SEQUENCE line of a segment
    /// (e.g. a leading comment banner); a segment without such a line is returned as is.
    /// </summary>
    private static string StripBannerComments(string segment)
    {
        var match = StatementType.Match(segment);
        // Segments never start inside a banner, since the walker only moves back over comment and
        // blank lines; cutting here gives output that starts with the ADD keyword.
        return match.Success ? segment[match.Index..] : segment;
    }

    /// <summary>
    /// Distinct owning table names of the .df's statements, in order of first
    /// appearance, skipping <see cref="AlwaysKeepTable"/>.
    /// </summary>
    public static IReadOnlyList<string> ListTables(string dfContent)
    {
        var tables = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var (_, segments) = Segments(dfContent);
        foreach (var (_, owner) in segments)
        {
            if (owner.Length == 0) continue;
            if (owner.Equals(AlwaysKeepTable, StringComparison.OrdinalIgnoreCase)) continue;
            if (seen.Add(owner)) tables.Add(owner);
        }
        return tables;
    }

    /// <summary>
    /// Keep the preamble and only the statements owned by the given <paramref name="tables"/>
    /// (plus <see cref="AlwaysKeepTable"/>, always included). Also reports which requested
    /// tables were found and which were not.
    /// </summary>
    public static (string Content, IReadOnlyList<string> Matched, IReadOnlyList<string> NotFound)
        Filter(string dfContent, IEnumerable<string> tables)
    {
        var wanted = new HashSet<string>(tables, StringComparer.OrdinalIgnoreCase);
        var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var (header, segments) = Segments(dfContent);

        var output = new StringBuilder();
        output.Append(header);
        foreach (var (statement, owner) in segments)
        {
            // AlwaysKeepTable gets through even when not asked for, but it only goes into Matched
            // when it was actually requested.
            if (!owner.Equals(AlwaysKeepTable, StringComparison.OrdinalIgnoreCase)
                && !wanted.Contains(owner))
                continue;
            if (wanted.Contains(owner)) matched.Add(owner);
            // Statements are written unchanged and in source order, so banners and spacing stay as
            // they were; segments with no owner are dropped.
            output.Append(statement);
        }

        // Names are compared without regard to case, and Matched uses the spelling from the
        // request, not from the file.
        var notFound = wanted.Where(t => !matched.Contains(t)).ToList();
        return (output.ToString(), matched.ToList(), notFound);
    }

    /// <summary>
    /// Carve <paramref name="dfContent"/> into statements, attributing each to its owning
    /// table where that's knowable (ADD TABLE / ADD FIELD / ADD INDEX / UPDATE FIELD).
    /// Leading /* ... */ comment blocks stay attached to the statement they precede, via
    /// the backward comment walker. Returns the preamble (everything before the first
    /// statement) separately.
    /// </summary>
    private static (string Header, List<(string Statement, string Owner)> Segments) Segments(string dfContent)
    {
        var matches = StatementStart.Matches(dfContent);
        var segments = new List<(string, string)>();
        if (matches.Count == 0) return (dfContent, segments);

        var bounds = new int[matches.Count + 1];
        // The first statement does not get the walk back, so any banner above it stays in the
        // header.
        bounds[0] = matches[0].Index;
        for (int i = 1; i < matches.Count; i++)
            bounds[i] = LeadingCommentStart(dfContent, matches[i].Index, matches[i - 1].Index);
        bounds[^1] = dfContent.Length;

        for (int i = 0; i < matches.Count; i++)
        {
            var statement = dfContent[bounds[i]..bounds[i + 1]];
            segments.Add((statement, OwnerOf(statement)));
        }
        return (dfContent[..bounds[0]], segments);
    }

    /// <summary>
    /// Walk backward from addIndex across any comment lines and blank lines that
    /// directly precede it, so such a banner belongs to the statement below it rather
    /// than the previous one. Stops at the first substantive line or at floor.
    /// </summary>
    private static int LeadingCommentStart(string content, int addIndex, int floor)
    {
        int start = addIndex;
        while (start > floor)
        {
            // This guard keeps the start - 2 below from going negative.
            if (start < 2) break;
            // Searching from start - 2 skips the newline that ends the line before, so the
            // previous full line is found.
            int lineBreak = content.LastIndexOf('\n', start - 2);
            int lineStart = lineBreak + 1;
            // The walk never goes back as far as the previous statement's line, so that line keeps
            // at least its header.
            if (lineStart <= floor) break;
            var line = content[lineStart..start].Trim();
            bool isBlank = line.Length == 0;
            bool isBlockComment = line.StartsWith("/*") && line.EndsWith("*/");
            if (!isBlank && !isBlockComment) break;
            start = lineStart;
        }
        return start;
    }

    private static string OwnerOf(string segment)
    {
        var table = TableName.Match(segment);
        // The order matters because an ADD TABLE block can contain later text that looks like a
        // field, and the table name must be found first.
        if (table.Success) return table.Groups[1].Value;
        var field = FieldOwner.Match(segment);
        if (field.Success) return field.Groups[1].Value;
        var index = IndexOwner.Match(segment);
        if (index.Success) return index.Groups[1].Value;
        var update = UpdateFieldOwner.Match(segment);
        if (update.Success) return update.Groups[1].Value;
        return string.Empty;
    }
}
