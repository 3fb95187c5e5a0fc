using System.Text;
using System.Text.RegularExpressions;
using Telvonex.Dalrofen.Dba.Schema;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Schema;

/// <summary>
/// Absorbs the donor database's schema - its added tables, fields and indexes - into the
/// reference database definitions, so the reference dataset structurally covers the full
/// Dalrofen schema. This is what makes reference+delta compaction safe: a compacted db built
/// from the pieces is structurally identical to the source database, not merely similar.
///
/// It is strictly additive. A donor table, field or index that is not in the reference is
/// copied in, and a donor field wider than the reference field widens the reference FORMAT.
/// A structural CONFLICT - the same field defined with a different data type - is reported
/// and never overwritten: asserting one definition over the other would silently change a
/// structure under live data.
/// </summary>
public class SchemaAbsorber
{
    /// <summary>
    /// Builds the absorption plan without touching any file. Every field, index and table in
    /// the donor schema is either already in the reference (ignored), new (rides as is),
    /// wider (widened), conflicting (reported), or a refused statement (reported up front,
    /// not on Apply).
    /// </summary>
    public Plan PlanAbsorption(string database, string donorDf, string referenceDbDir)
    {
        var reference = LoadReference(referenceDbDir);
        var changes = new List<TableChange>();
        var conflicts = new List<Conflict>();

        var donorTables = DfSchemaParser.ParseDfContent(donorDf);

        // Contributions grouped per table: donor tables plus the .add delta entries
        // bucketed per table.
        var contributions = new Dictionary<string, (List<FieldDefinition> Fields, List<IndexDefinition> Indexes)>(
            StringComparer.OrdinalIgnoreCase);
        void Contribute(string table, IEnumerable<FieldDefinition> fields, IEnumerable<IndexDefinition> indexes)
        {
            if (!contributions.TryGetValue(table, out var acc))
            {
                acc = (new List<FieldDefinition>(), new List<IndexDefinition>());
                contributions[table] = acc;
            }
            acc.Fields.AddRange(fields);
            acc.Indexes.AddRange(indexes);
        }
        // SchemaVersion is never absorbed.
        foreach (var table in donorTables.Where(t =>
                     !t.Name.Equals("SchemaVersion", StringComparison.OrdinalIgnoreCase)))
            Contribute(table.Name, table.Fields, table.Indexes);
        // Delta additions are merged into the same per-table bucket as the full definitions, so
        // one table can collect fields from both sources.
        foreach (var delta in DfSchemaParser.ParseDeltaAdditions(donorDf))
            Contribute(delta.Table, delta.Fields, delta.Indexes);

        foreach (var (tableName, donor) in contributions)
        {
            if (!reference.TryGetValue(tableName, out var refTable))
            {
                // A table unknown to the reference is only added when the donor's full
                // content actually defines it.
                var isDefinition = donorTables.Any(t =>
                    t.Name.Equals(tableName, StringComparison.OrdinalIgnoreCase));
                // A table that appears only in delta additions and is not in the reference is
                // skipped, with nothing recorded as a change.
                if (!isDefinition) continue;

                // For a new table the field and index names go straight from the donor, with no
                // deduplication. Apply copies the whole donor table block instead of using these
                // lists.
                changes.Add(new TableChange(tableName, true,
                    donor.Fields.Select(f => f.Name).ToList(),
                    donor.Indexes.Select(i => i.Name).ToList(), new List<Widening>()));
                continue;
            }

            var refFields = refTable.Definition.Fields
                .ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
            var refIndexes = new HashSet<string>(
                refTable.Definition.Indexes.Select(i => i.Name), StringComparer.OrdinalIgnoreCase);

            var newFields = new List<string>();
            var widenings = new List<Widening>();
            foreach (var field in donor.Fields)
            {
                if (!refFields.TryGetValue(field.Name, out var existing))
                {
                    // The same new field can come from both the donor table and a delta entry, so
                    // the names are deduplicated case-insensitively.
                    if (!newFields.Contains(field.Name, StringComparer.OrdinalIgnoreCase))
                        newFields.Add(field.Name);
                }
                else if (!string.Equals(existing.DataType, field.DataType, StringComparison.OrdinalIgnoreCase))
                    conflicts.Add(new Conflict(tableName, field.Name, existing.DataType, field.DataType));
                else if (field.Width > existing.Width)
                    widenings.Add(new Widening(field.Name, existing.Width, field.Width, field.Format));
            }

            var newIndexes = donor.Indexes
                .Select(i => i.Name)
                .Where(n => !refIndexes.Contains(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A table is recorded only when it has something to add, so an unchanged table never
            // appears in Changes.
            if (newFields.Count > 0 || newIndexes.Count > 0 || widenings.Count > 0)
                changes.Add(new TableChange(tableName, false, newFields, newIndexes, widenings));
        }

        return new Plan(database, changes, conflicts,
            DfSchemaParser.FindDestructiveStatements(donorDf));
    }

    /// <summary>
    /// Writes the planned additions into the reference definitions on disk (in memory first,
    /// committed per file): new tables become their own .df, new fields and indexes are
    /// extracted from the donor and appended to the existing reference table .df. Widenings
    /// update the reference field's FORMAT in place.
    /// </summary>
    public void Apply(Plan plan, string donorDf, string referenceDbDir)
    {
        // Apply refuses any plan with conflicts or refused statements before touching a file, so a
        // blocked plan writes nothing.
        if (plan.HasBlockingFindings)
            throw new InvalidOperationException(
                $"Cannot absorb {plan.Database}: resolve {plan.Conflicts.Count} conflict(s) " +
                $"and {plan.RefusedStatements.Count} refused statement(s) first.");

        // The reference is reloaded from disk here rather than taken from the plan, so edits made
        // since planning are the ones that get extended.
        var reference = LoadReference(referenceDbDir);

        foreach (var change in plan.Changes)
        {
            if (change.IsNewTable)
            {
                var block = DfTableFilter.ExtractTable(donorDf, change.Table);
                // An empty extract writes no file, so the new table is silently absent.
                if (!string.IsNullOrWhiteSpace(block))
                {
                    Directory.CreateDirectory(referenceDbDir);
                    File.WriteAllText(Path.Combine(referenceDbDir, change.Table + ".df"),
                        block.TrimEnd() + Environment.NewLine, Encoding.Latin1);
                }
                continue;
            }

            // A table that vanished from the reference since planning is skipped.
            if (!reference.TryGetValue(change.Table, out var refTable)) continue;
            var tableDf = refTable.Text;

            // 1. width widenings - edit the existing reference field in place.
            foreach (var w in change.Widenings)
                tableDf = ApplyWidening(tableDf, change.Table, w);

            // 2. new fields and indexes - extracted from the donor, inserted BEFORE the
            //    table's .df trailer. POSITION/ORDER are renumbered (a strict Progress
            //    compiler rejects a duplicate position number in the same table).
            if (change.NewFields.Count > 0)
            {
                var fieldBlock = DfTableFilter.ExtractFields(donorDf, change.Table, change.NewFields);
                // New fields are renumbered against the table after widening. Indexes are appended
                // afterwards without renumbering.
                if (!string.IsNullOrWhiteSpace(fieldBlock))
                    tableDf = AppendStatements(tableDf,
                        Reposition(fieldBlock, NextPosition(tableDf), NextOrder(tableDf)));
            }
            if (change.NewIndexes.Count > 0)
            {
                var indexBlock = DfTableFilter.ExtractIndexes(donorDf, change.Table, change.NewIndexes);
                if (!string.IsNullOrWhiteSpace(indexBlock))
                    tableDf = AppendStatements(tableDf, indexBlock);
            }

            // Each table file is written once, with all its changes applied in memory first. A
            // failure partway leaves earlier files already written.
            File.WriteAllText(refTable.Path, tableDf, Encoding.Latin1);
        }
    }

    private static readonly Regex PositionLine = new(
        @"^([ \t]*)POSITION[ \t]+(\d+)[ \t]*(\r?)$",
        RegexOptions.Multiline | RegexOptions.IgnoreCase);

    private static readonly Regex OrderLine = new(
        @"^([ \t]*)ORDER[ \t]+(\d+)[ \t]*(\r?)$",
        RegexOptions.Multiline | RegexOptions.IgnoreCase);

    private static Dictionary<string, RefTable> LoadReference(string referenceDbDir)
    {
        var tables = new Dictionary<string, RefTable>(StringComparer.OrdinalIgnoreCase);
        // A missing directory gives an empty reference, so every donor table defined in full is
        // planned as new.
        if (!Directory.Exists(referenceDbDir)) return tables;

        foreach (var file in Directory.GetFiles(referenceDbDir, "*.df"))
        {
            var text = File.ReadAllText(file, Encoding.Latin1);
            // Only the first table in each .df is indexed. A later file defining the same table
            // name replaces the earlier entry.
            var def = DfSchemaParser.ParseDfContent(text).FirstOrDefault();
            if (def is null) continue;
            tables[def.Name] = new RefTable(def.Name, file, text, def);
        }
        return tables;
    }

    /// <summary>
    /// Appends statements just before the table's .df trailer (the trailing "." + PSC
    /// section), so the ADD FIELD/INDEX block lands in the table's section - matching where
    /// Progress writes data-definition output.
    /// </summary>
    private static string AppendStatements(string tableDf, string statements)
    {
        // The trailer is the lone "." line followed by the PSC section. Without it the statements
        // go at the very end after trailing whitespace is trimmed, and no trailer is restored.
        var trailer = Regex.Match(tableDf, @"\r?\n\.\r?\nPSC\b.*$", RegexOptions.Singleline);
        var body = trailer.Success ? tableDf[..trailer.Index] : tableDf.TrimEnd();
        var tail = trailer.Success ? tableDf[trailer.Index..] : string.Empty;
        return body.TrimEnd() + Environment.NewLine + Environment.NewLine
            + statements.Trim() + Environment.NewLine + tail;
    }

    private static int NextPosition(string tableDf) => MaxOf(PositionLine, tableDf) + 1;
    /// <summary>
    /// ORDER steps by 10 and POSITION by 1. Example: a reference table whose highest ORDER is 50
    /// and highest POSITION is 6 numbers its first added field ORDER 60, POSITION 7, and the next
    /// one ORDER 70, POSITION 8.
    /// </summary>
    private static int NextOrder(string tableDf) => MaxOf(OrderLine, tableDf) + 10;

    private static int MaxOf(Regex pattern, string text)
    {
        // int.Parse throws on a number that overflows int, because the pattern matches any run of
        // digits.
        var values = pattern.Matches(text).Select(m => int.Parse(m.Groups[2].Value)).ToList();
        // A table with no POSITION or ORDER line counts as max 1, so the first added field gets
        // POSITION 2 and ORDER 11.
        return values.Count == 0 ? 1 : values.Max();
    }

    /// <summary>
    /// Renumbers each ADD FIELD chunk's POSITION and ORDER into the reference table's range:
    /// a strict Progress compiler rejects a duplicate position number within one table.
    /// </summary>
    private static string Reposition(string fieldBlock, int startPosition, int startOrder)
    {
        var position = startPosition;
        var order = startOrder;
        var chunks = Regex.Split(fieldBlock, @"(?=^ADD\s+FIELD\b)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        var sb = new StringBuilder();
        foreach (var chunk in chunks)
        {
            // Text before the first ADD FIELD is kept unchanged and takes no number, so position
            // and order advance only for real field chunks.
            if (!Regex.IsMatch(chunk, @"^ADD\s+FIELD\b", RegexOptions.IgnoreCase)) { sb.Append(chunk); continue; }
            var fixedChunk = PositionLine.Replace(chunk,
                m => $"{m.Groups[1].Value}POSITION {position}{m.Groups[3].Value}");
            fixedChunk = OrderLine.Replace(fixedChunk,
                m => $"{m.Groups[1].Value}ORDER {order}{m.Groups[3].Value}");
            // An ADD FIELD chunk without its own POSITION or ORDER line still gets one, so every
            // added field takes a number in the table's range and none can repeat an existing one.
            if (!PositionLine.IsMatch(chunk)) fixedChunk = fixedChunk.TrimEnd() + Environment.NewLine + $"  POSITION {position}" + Environment.NewLine;
            if (!OrderLine.IsMatch(chunk))    fixedChunk = fixedChunk.TrimEnd() + Environment.NewLine + $"  ORDER {order}" + Environment.NewLine;
            sb.Append(fixedChunk);
            // Both counters advance once per field chunk, whether its numbers were replaced or
            // appended.
            position++;
            order += 10;
        }
        return sb.ToString();
    }

    private static string ApplyWidening(string tableDf, string table, Widening widening)
    {
        var add = Regex.Match(tableDf,
            $@"^ADD\s+FIELD\s+""{Regex.Escape(widening.Field)}""\s+OF\s+""{Regex.Escape(table)}""",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        // A field the reference text does not declare in this form is left untouched, with no
        // error.
        if (!add.Success) return tableDf;

        // The field block ends where the next statement begins - a later ADD FIELD, an
        // ADD INDEX, an ADD TABLE for the next table - or at the end of the text.
        var rest = tableDf[(add.Index + add.Length)..];
        var nextStatement = Regex.Match(rest, @"^ADD\s+(FIELD|INDEX|TABLE)\b",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        // The search starts after the matched ADD FIELD header, so the field's own statement
        // cannot end its block.
        var end = nextStatement.Success ? add.Index + add.Length + nextStatement.Index : tableDf.Length;

        var fieldBlock = tableDf[add.Index..end];
        // Only FORMAT lines inside this one field's block change. A field with no FORMAT line is
        // left as it was, and so is the width.
        var widened = Regex.Replace(fieldBlock,
            @"^([ \t]*)FORMAT[ \t]+""[^""]*""",
            m => m.Groups[1].Value + "FORMAT \"" + widening.DonorFormat + "\"",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);

        // Only the field block is rebuilt; the text before and after it is kept byte for byte.
        return tableDf[..add.Index] + widened + tableDf[end..];
    }

    private sealed record RefTable(string Name, string Path, string Text, TableDefinition Definition);

    public sealed record TableChange(
        string Table,
        bool IsNewTable,
        List<string> NewFields,
        List<string> NewIndexes,
        List<Widening> Widenings);

    /// <summary>A donor field that is wider than the reference field of the same name: the
    /// FORMAT (and so the padded character width) is widened to the donor's.</summary>
    public sealed record Widening(string Field, int ReferenceWidth, int DonorWidth, string DonorFormat);

    /// <summary>
    /// A field the donor and the reference both define, but with different data types.
    /// </summary>
    public sealed record Conflict(string Table, string Field, string ReferenceType, string DonorType);

    public sealed record Plan(
        string Database,
        List<TableChange> Changes,
        List<Conflict> Conflicts,
        List<string> RefusedStatements)
    {
        public int NewTables => Changes.Count(c => c.IsNewTable);
        /// <summary>
        /// Fields and indexes of new tables are counted only as NewTables, not added to these
        /// totals.
        /// </summary>
        public int NewFields => Changes.Where(c => !c.IsNewTable).Sum(c => c.NewFields.Count);
        public int NewIndexes => Changes.Where(c => !c.IsNewTable).Sum(c => c.NewIndexes.Count);
        public int Widenings => Changes.Sum(c => c.Widenings.Count);
        public bool HasChanges => NewTables > 0 || NewFields > 0 || NewIndexes > 0 || Widenings > 0;
        public bool HasBlockingFindings => Conflicts.Count > 0 || RefusedStatements.Count > 0;
        public bool IsEmpty => !HasChanges && !HasBlockingFindings;
    }
}
