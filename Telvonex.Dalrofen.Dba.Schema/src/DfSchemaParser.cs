using System.Text.RegularExpressions;

namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>
/// Parses Progress 4GL .df files into structured table definitions
/// </summary>
public class DfSchemaParser
{
    /// <summary>
    /// Parse a .df file and return structured table definitions.
    /// </summary>
    public static async Task<List<TableDefinition>> ParseDfFileAsync(string dfPath)
    {
        var content = await File.ReadAllTextAsync(dfPath);
        return ParseDfContent(content);
    }

    /// <summary>
    /// Parse all .df files directly inside a directory (subdirectories are not searched).
    /// </summary>
    public static async Task<List<TableDefinition>> ParseDfDirectoryAsync(string dirPath)
    {
        var allTables = new List<TableDefinition>();
        // Files come back in whatever order the file system lists them, so the combined table list
        // follows that order and is not sorted.
        var dfFiles = Directory.GetFiles(dirPath, "*.df", SearchOption.TopDirectoryOnly);

        foreach (var dfFile in dfFiles)
        {
            allTables.AddRange(await ParseDfFileAsync(dfFile));
        }

        return allTables;
    }

    /// <summary>
    /// Parse .df file content and return structured table definitions.
    /// </summary>
    public static List<TableDefinition> ParseDfContent(string dfContent)
    {
        var tables = new List<TableDefinition>();
        foreach (var blockContent in SplitIntoTableBlocks(dfContent))
        {
            var table = ParseTableBlock(blockContent);
            if (table != null)
            {
                tables.Add(table);
            }
        }
        return tables;
    }

    /// <summary>
    /// Split .df content into blocks, each starting at an ADD TABLE statement and
    /// running up to the next one (or the end of the content).
    /// </summary>
    private static List<string> SplitIntoTableBlocks(string dfContent)
    {
        var blocks = new List<string>();
        // Only the start positions matter here; the captured name is read again later by
        // ParseTableBlock.
        var tableMatches = Regex.Matches(dfContent, @"ADD\s+TABLE\s+""([^""]+)""", RegexOptions.IgnoreCase);
        for (int i = 0; i < tableMatches.Count; i++)
        {
            int start = tableMatches[i].Index;
            // A block runs up to the next ADD TABLE, so any ADD FIELD or ADD INDEX for another
            // table that appears before it ends up inside this block; ParseFields and ParseIndexes
            // are given the owner name for this reason.
            int end = i + 1 < tableMatches.Count ? tableMatches[i + 1].Index : dfContent.Length;
            blocks.Add(dfContent[start..end].Trim());
        }
        return blocks;
    }

    /// <summary>
    /// A delta-.df addition block: a table that already exists in the database plus the
    /// fields and indexes the delta adds to it via ADD FIELD / ADD INDEX statements.
    /// </summary>
    public sealed record DeltaAddition(
        string Table,
        List<FieldDefinition> Fields,
        List<IndexDefinition> Indexes);

    /// <summary>
    /// Split a delta .df into its per-table ADD FIELD / ADD INDEX additions — only for
    /// tables NOT declared by an ADD TABLE statement within this same .df. ADD TABLE and
    /// ADD SEQUENCE statements are skipped (a brand-new table's fields are table-creation
    /// steps, not deltas; sequences carry no field/index metadata).
    /// </summary>
    public static List<DeltaAddition> ParseDeltaAdditions(string dfContent)
    {
        // Any table that gets an ADD TABLE anywhere in the file counts as new, even if its ADD
        // FIELD statements come before the ADD TABLE.
        var newTables = new HashSet<string>(
            Regex.Matches(dfContent, @"ADD\s+TABLE\s+""([^""]+)""", RegexOptions.IgnoreCase)
                .Select(m => m.Groups[1].Value),
            StringComparer.OrdinalIgnoreCase);

        var byTable = new Dictionary<string, DeltaAddition>(StringComparer.OrdinalIgnoreCase);
        DeltaAddition For(string table)
        {
            if (!byTable.TryGetValue(table, out var addition))
                byTable[table] = addition = new DeltaAddition(table, new List<FieldDefinition>(), new List<IndexDefinition>());
            return addition;
        }

        foreach (var (kind, statement) in SplitStatements(dfContent))
        {
            // Both ADD TABLE and ADD SEQUENCE come back with an empty table name, so they are
            // skipped here just like fields and indexes of new tables.
            if (kind.Table.Length == 0 || newTables.Contains(kind.Table)) continue;
            if (kind.Type == "FIELD")
                For(kind.Table).Fields.AddRange(ParseFields(statement, kind.Table));
            else if (kind.Type == "INDEX")
                For(kind.Table).Indexes.AddRange(ParseIndexes(statement, kind.Table));
        }

        // Tables are returned in the order they first appear, because Dictionary keeps insertion
        // order as long as nothing is removed.
        return byTable.Values.ToList();
    }

    /// <summary>
    /// Carve a .df into its top-level statements, attributing each to its owning table
    /// where that's knowable without a full parser: ADD FIELD / ADD INDEX name the owner;
    /// ADD TABLE / ADD SEQUENCE and anything else return Table = string.Empty (callers
    /// decide whether to pass those through unchanged or ignore them entirely).
    /// </summary>
    private static IEnumerable<((string Type, string Table) Kind, string Statement)> SplitStatements(string dfContent)
    {
        // The match is anchored to the start of a line, so ADD text indented or in the middle of a
        // line, for example inside a string, does not start a new statement.
        var starts = Regex.Matches(dfContent, @"^ADD\s+(TABLE|FIELD|INDEX|SEQUENCE)\b",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        for (int i = 0; i < starts.Count; i++)
        {
            int start = starts[i].Index;
            int end = i + 1 < starts.Count ? starts[i + 1].Index : dfContent.Length;
            var statement = dfContent[start..end];
            // Each statement is matched again from its own start, so the OF clause read is this
            // statement's own and never one from a later statement.
            var field = Regex.Match(statement, @"^ADD\s+FIELD\s+""[^""]+""\s+OF\s+""([^""]+)""", RegexOptions.IgnoreCase);
            if (field.Success) { yield return (("FIELD", field.Groups[1].Value), statement); continue; }
            var index = Regex.Match(statement, @"^ADD\s+INDEX\s+""[^""]+""\s+ON\s+""([^""]+)""", RegexOptions.IgnoreCase);
            if (index.Success) { yield return (("INDEX", index.Groups[1].Value), statement); continue; }
            yield return (("OTHER", string.Empty), statement);
        }
    }

    /// <summary>
    /// Find DROP / RENAME (INDEX, FIELD, TABLE) and UPDATE PRIMARY INDEX statements.
    /// Each match is a line beginning (after optional whitespace) with the statement
    /// keyword; the rest of that line is returned, trimmed.
    /// </summary>
    public static List<string> FindDestructiveStatements(string dfContent)
    {
        // The keyword may be indented, unlike statement starts in SplitStatements; a DROP that
        // appears inside a multi-line quoted string is also reported.
        return Regex.Matches(dfContent, @"^\s*(DROP\s+(INDEX|FIELD|TABLE)|RENAME\s+(INDEX|FIELD|TABLE)|UPDATE\s+PRIMARY\s+INDEX)\b[^\r\n]*",
            RegexOptions.IgnoreCase | RegexOptions.Multiline)
            .Select(m => m.Value.Trim())
            .ToList();
    }

    private static TableDefinition? ParseTableBlock(string block)
    {
        // Extract table name
        var tableNameMatch = Regex.Match(block, @"ADD\s+TABLE\s+""([^""]+)""", RegexOptions.IgnoreCase);
        if (!tableNameMatch.Success)
            return null;

        var table = new TableDefinition
        {
            Name = tableNameMatch.Groups[1].Value
        };

        // The table's own statement runs up to its first ADD FIELD or ADD INDEX, so a table
        // without a LABEL, AREA or DESCRIPTION never takes one of its fields' or indexes'.
        var firstMember = Regex.Match(block, @"ADD\s+(FIELD|INDEX)\s+""", RegexOptions.IgnoreCase);
        var tableStatement = firstMember.Success ? block[..firstMember.Index] : block;

        // Extract label
        var labelMatch = Regex.Match(tableStatement, @"LABEL\s+""([^""]*)""", RegexOptions.IgnoreCase);
        if (labelMatch.Success)
            table.Label = labelMatch.Groups[1].Value;

        // Extract area
        var areaMatch = Regex.Match(tableStatement, @"AREA\s+""([^""]*)""", RegexOptions.IgnoreCase);
        if (areaMatch.Success)
            table.Area = areaMatch.Groups[1].Value;

        // Extract description
        var descMatch = Regex.Match(tableStatement, @"DESCRIPTION\s+""([^""]*)""", RegexOptions.IgnoreCase);
        if (descMatch.Success)
            table.Description = descMatch.Groups[1].Value;

        // Extract fields
        table.Fields = ParseFields(block, table.Name);

        // Extract indexes
        table.Indexes = ParseIndexes(block, table.Name);

        return table;
    }

    private static List<FieldDefinition> ParseFields(string block, string owner = null)
    {
        var fields = new List<FieldDefinition>();
        // null matches fields of any owning table; otherwise the match is anchored to
        // the given table (which also avoids a field name spanning two different owners' blocks).
        string owned = owner == null ? @"[^""]+" : Regex.Escape(owner);
        // The data type may hold a hyphen, as datetime-tz does.
        var fieldPattern = $@"ADD\s+FIELD\s+""([^""]+)""\s+OF\s+""{owned}""\s+AS\s+([\w-]+)";

        var matches = Regex.Matches(block, fieldPattern, RegexOptions.IgnoreCase);

        foreach (Match match in matches)
        {
            var field = new FieldDefinition
            {
                Name = match.Groups[1].Value,
                DataType = match.Groups[2].Value.ToLowerInvariant(),
                Order = fields.Count + 1 // Default order based on definition order
            };

            // Find the end of this field definition (start of next ADD FIELD, ADD INDEX or ADD TABLE)
            int fieldStart = match.Index;
            // The search starts after the header, so the field's own ADD FIELD is never found as
            // the next statement.
            var nextStatement = Regex.Match(block.Substring(fieldStart + match.Length), @"ADD\s+(FIELD|INDEX|TABLE)\s+""", RegexOptions.IgnoreCase);
            int fieldEnd = nextStatement.Success ? fieldStart + match.Length + nextStatement.Index : block.Length;
            var fieldBlock = block[fieldStart..fieldEnd];

            // Extract format
            var formatMatch = Regex.Match(fieldBlock, @"FORMAT\s+""([^""]*)""", RegexOptions.IgnoreCase);
            if (formatMatch.Success)
            {
                field.Format = formatMatch.Groups[1].Value;
                var (width, decimals) = FormatParser.Parse(field.Format);
                field.Width = width;
                field.Decimals = decimals;
            }

            // Extract initial value
            var initialMatch = Regex.Match(fieldBlock, @"INITIAL\s+""([^""]*)""", RegexOptions.IgnoreCase);
            if (initialMatch.Success)
                field.Initial = initialMatch.Groups[1].Value;

            // Extract labels
            var labelMatch = Regex.Match(fieldBlock, @"LABEL\s+""([^""]*)""", RegexOptions.IgnoreCase);
            if (labelMatch.Success)
                field.Label = labelMatch.Groups[1].Value;

            var columnLabelMatch = Regex.Match(fieldBlock, @"COLUMN-LABEL\s+""([^""]*)""", RegexOptions.IgnoreCase);
            if (columnLabelMatch.Success)
                field.ColumnLabel = columnLabelMatch.Groups[1].Value;

            // Extract extent
            var extentMatch = Regex.Match(fieldBlock, @"\bEXTENT\s+(\d+)", RegexOptions.IgnoreCase);
            if (extentMatch.Success)
                field.Extent = int.Parse(extentMatch.Groups[1].Value);

            // Extract max width (width of extent array)
            var maxWidthMatch = Regex.Match(fieldBlock, @"\bMAX-WIDTH\s+(\d+)", RegexOptions.IgnoreCase);
            if (maxWidthMatch.Success)
                field.MaxWidth = int.Parse(maxWidthMatch.Groups[1].Value);

            // Extract validation expression and message
            var valexpMatch = Regex.Match(fieldBlock, @"VALEXP\s+""([^""]*)""", RegexOptions.IgnoreCase);
            if (valexpMatch.Success)
                field.ValidationExpression = valexpMatch.Groups[1].Value;

            var valmsgMatch = Regex.Match(fieldBlock, @"VALMSG\s+""([^""]*)""", RegexOptions.IgnoreCase);
            if (valmsgMatch.Success)
                field.ValidationMessage = valmsgMatch.Groups[1].Value;

            // Extract mandatory flag
            field.Mandatory = Regex.IsMatch(fieldBlock, @"\bMANDATORY\b", RegexOptions.IgnoreCase);

            // Extract help text
            var helpMatch = Regex.Match(fieldBlock, @"HELP\s+""([^""]*)""", RegexOptions.IgnoreCase);
            if (helpMatch.Success)
                field.Help = helpMatch.Groups[1].Value;

            fields.Add(field);
        }

        return fields;
    }

    private static List<IndexDefinition> ParseIndexes(string block, string owner = null)
    {
        var indexes = new List<IndexDefinition>();
        string owned = owner == null ? @"[^""]+" : Regex.Escape(owner); // see ParseFields(): null = don't filter by owner
        var indexPattern = $@"ADD\s+INDEX\s+""([^""]+)""\s+ON\s+""{owned}""";

        var matches = Regex.Matches(block, indexPattern, RegexOptions.IgnoreCase);

        foreach (Match match in matches)
        {
            // Find the end of this index statement (next ADD FIELD, ADD INDEX or ADD TABLE)
            int indexStart = match.Index;
            // The end search is only used for PRIMARY and UNIQUE, so those words in a following
            // field statement are not counted for this index.
            var nextStatement = Regex.Match(block.Substring(indexStart + match.Length), @"ADD\s+(FIELD|INDEX|TABLE)\s+""", RegexOptions.IgnoreCase);
            int indexEnd = nextStatement.Success ? indexStart + match.Length + nextStatement.Index : block.Length;
            var indexBlock = block[indexStart..indexEnd];

            var index = new IndexDefinition
            {
                Name = match.Groups[1].Value,
                Primary = Regex.IsMatch(indexBlock, @"\bPRIMARY\b", RegexOptions.IgnoreCase),
                Unique = Regex.IsMatch(indexBlock, @"\bUNIQUE\b", RegexOptions.IgnoreCase)
            };

            // Index fields and area are read up to the next ADD INDEX or ADD TABLE statement
            var nextIndexOrTable = Regex.Match(block.Substring(indexStart + match.Length), @"ADD\s+(INDEX|TABLE)\s+""", RegexOptions.IgnoreCase);
            int detailEnd = nextIndexOrTable.Success ? indexStart + match.Length + nextIndexOrTable.Index : block.Length;
            var detailBlock = block[indexStart..detailEnd];

            // Extract index fields from the INDEX-FIELD lines within detailBlock
            var fieldMatches = Regex.Matches(detailBlock, @"INDEX-FIELD\s+""([^""]+)""", RegexOptions.IgnoreCase);

            string? indexArea = null;
            var areaMatch = Regex.Match(detailBlock, @"AREA\s+""([^""]*)""", RegexOptions.IgnoreCase);
            if (areaMatch.Success)
                indexArea = areaMatch.Groups[1].Value;

            foreach (Match fieldMatch in fieldMatches)
            {
                var fieldName = fieldMatch.Groups[1].Value;
                // Skip the area value, and ignore duplicates or items already in the list
                if (!fieldName.Equals(indexArea ?? "", StringComparison.OrdinalIgnoreCase) &&
                    !index.Fields.Contains(fieldName))
                {
                    index.Fields.Add(fieldName);
                }
            }

            // Drop very short underscore names and the literal "progress"
            index.Fields = index.Fields
                .Where(f => !f.StartsWith("_") || f.Length > 2)
                .Where(f => !f.Equals("progress", StringComparison.OrdinalIgnoreCase))
                .ToList();

            indexes.Add(index);
        }

        return indexes;
    }
}
