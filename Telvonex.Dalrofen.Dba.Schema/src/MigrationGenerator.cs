namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>
/// Writes the migration package for a comparison result.
///
/// Output is data, never executed by this app. This class knows the .df text
/// format; it does not know how to run one.
///
/// The package holds:
///   apply.df        - additive and widening changes only; safe to apply online.
///   warnings.txt    - changes that need a dump-and-reload or manual work.
///   source-updates/ - client columns worth re-embedding in the vendor reference.
///   report.md       - human-readable summary.
/// </summary>
public class MigrationGenerator
{
    /// <summary>Extract the objects named by each diff and persist the package.</summary>
    public async Task<string> GenerateAsync(SchemaComparisonResult comparison, Dictionary<string, List<TableDefinition>> referenceSchema, string outputRoot, Dictionary<string, Dictionary<string, string>>? rawReference = null)
    {
        // A missing map becomes an empty case-insensitive one, so every database falls to the
        // parsed-definition fallback instead of failing a null lookup.
        rawReference ??= new(StringComparer.OrdinalIgnoreCase);
        var migrationDir = Path.Combine(outputRoot, "migrations");
        Directory.CreateDirectory(migrationDir);

        // Warnings and source updates cover the whole package, not one database, so every
        // database's diffs are flattened here once.
        var allDiffs = comparison.DiffsByDatabase.SelectMany(kv => kv.Value).ToList();

        foreach (var (dbName, dbDiffs) in comparison.DiffsByDatabase)
        {
            var dbDir = Path.Combine(migrationDir, dbName);
            Directory.CreateDirectory(dbDir);

            var applyPath = Path.Combine(dbDir, "apply.df");
            // Null when this database has no raw text. GenerateApplyDf then rebuilds each object
            // from the parsed definition.
            var rawTables = rawReference.GetValueOrDefault(dbName);
            var applyDf = GenerateApplyDf(dbName, dbDiffs, referenceSchema, rawTables);
            // Only a database with something to apply gets an apply.df.
            if (dbDiffs.Any(d => d.GeneratesApply))
                await File.WriteAllTextAsync(applyPath, applyDf, System.Text.Encoding.Latin1);

            // Per-table .df: one slice per changed table, under tables/*.df.
            // The combined apply.df above stays the one to apply; these are for
            // reviewing a single table's delta in isolation.
            var perTableDir = Path.Combine(dbDir, "tables");
            // Old slices are removed before writing, because a table that stopped differing would
            // otherwise keep its slice from an earlier run. A fresh write only overwrites the
            // files it produces again.
            if (Directory.Exists(perTableDir))
                foreach (var existing in Directory.GetFiles(perTableDir, "*.df"))
                    File.Delete(existing); // drop slices for tables no longer drifted

            // Each slice is a complete document with its own header and trailer, so any one of
            // them can be loaded alone.
            var perTable = GenerateApplyDfPerTable(dbName, dbDiffs, referenceSchema, rawTables);
            if (perTable.Count > 0)
            {
                Directory.CreateDirectory(perTableDir);
                // PerTableFileName lowercases its parts. Grouping is case-insensitive, so two keys
                // can never land on the same file.
                foreach (var (tableName, df) in perTable)
                    await File.WriteAllTextAsync(Path.Combine(perTableDir, PerTableFileName(dbName, tableName)), df, System.Text.Encoding.Latin1);
            }
        }

        var warningsPath = Path.Combine(migrationDir, "warnings.txt");
        // Written without an explicit encoding, so the default UTF-8 applies. The text holds ⚠, ✗
        // and →, which Latin-1 cannot represent.
        var warningsText = GenerateWarnings(allDiffs);
        if (!string.IsNullOrWhiteSpace(warningsText))
            await File.WriteAllTextAsync(warningsPath, warningsText);
        else if (File.Exists(warningsPath))
            File.Delete(warningsPath); // no warnings this run -- don't leave a stale file

        var sourceUpdateDir = Path.Combine(migrationDir, "source-updates");
        // This runs even with no candidates, because it clears the previous run's
        // source-update.json files first.
        await GenerateSourceUpdates(allDiffs, referenceSchema, sourceUpdateDir);

        var reportPath = Path.Combine(migrationDir, "report.md");
        var reportText = GenerateReport(comparison);
        await File.WriteAllTextAsync(reportPath, reportText);

        return migrationDir;
    }

    /// <summary>
    /// Emit the dalrofen patch, one section per kind of work.
    ///
    /// <paramref name="rawTables"/> is the reference database as raw <c>.df</c>
    /// text keyed by table name, for this database only. Given it, added tables,
    /// fields and indexes are taken verbatim from the reference so they are
    /// identical to a fresh build and cannot drift from it. Without it, they are
    /// regenerated from the parsed <see cref="TableDefinition"/> -- kept as a
    /// fallback; it is lossy, since every value the parser does not model comes
    /// back as its default.
    /// </summary>
    public static string GenerateApplyDf(string dbName, IEnumerable<SchemaDiff> diffs, Dictionary<string, List<TableDefinition>> reference, Dictionary<string, string>? rawTables)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("/*");
        sb.AppendLine(" * Dalrofen DBA -- Schema Migration (apply.df)");
        sb.AppendLine($" * Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine(" *");
        sb.AppendLine(" * SAFE TO APPLY -- ADD statements, plus MAX-WIDTH widenings.");
        sb.AppendLine(" * Nothing is dropped, narrowed, or retyped. A MAX-WIDTH widening");
        sb.AppendLine(" * changes only the width SQL enforces; it does not touch stored data");
        sb.AppendLine(" * and does not need a dump and reload.");
        sb.AppendLine(" */");
        sb.AppendLine();

        // Only diffs flagged GeneratesApply reach this file. Manual work goes to warnings.txt
        // instead.
        var safeDiffs = diffs.Where(d => d.GeneratesApply).ToList();

        // An empty change set still returns the header and a comment, not an empty string.
        if (safeDiffs.Count == 0)
        {
            sb.AppendLine("/* No changes needed -- schema matches reference. */");
            return sb.ToString();
        }

        var refTables = reference.GetValueOrDefault(dbName);

        // When the diff says we must add the whole table, emit it. Take it from the
        // reference's own .df text verbatim -- the parsed TableDefinition
        // regenerated below is missing every value the parser doesn't capture
        // (CODEPAGE, ...) and those defaults would get written back in as if they
        // were the client's values.
        foreach (var diff in safeDiffs.Where(d => d.Category == DiffCategory.MissingTable))
        {
            // Sections are emitted in a fixed order: tables, then fields, then indexes, then the
            // UPDATE FIELD widenings. An ADD always comes before any UPDATE in the same file.
            var dfText = FindTable(rawTables, diff.TableName);
            // A table with no raw text, or an extract that comes back blank, falls through to the
            // parsed-definition path.
            var block = dfText != null
                ? DfTableFilter.ExtractTable(dfText, diff.TableName)
                : "";

            if (!string.IsNullOrWhiteSpace(block))
            {
                sb.AppendLine(block.TrimEnd());
            }
            else
            {
                // Fallback when the raw text isn't available (e.g. a reference
                // schema passed without its .df text).
                var table = FindTable(refTables, diff.TableName);
                if (table != null)
                {
                    sb.AppendLine(GenerateAddTableFromDefinition(table).TrimEnd());
                }
                else
                {
                    // This is the last resort when the table is in neither view: only the name and
                    // an area are written, with no fields or indexes.
                    sb.AppendLine($"ADD TABLE \"{diff.TableName}\"");
                    sb.AppendLine($"  AREA \"Schema Area\"");
                }
            }

            sb.AppendLine();
        }

        // Add missing fields
        foreach (var tableGroup in safeDiffs.Where(d => d.Category == DiffCategory.MissingField).GroupBy(d => d.TableName))
        {
            // Diffs with no ObjectName are dropped, since there is no field to name.
            var fieldNames = tableGroup.Select(d => d.ObjectName).Where(n => n != null).ToList();
            var dfText = FindTable(rawTables, tableGroup.Key);
            // One extract per table carries all of that table's missing fields in one block.
            var block = dfText != null
                ? DfTableFilter.ExtractFields(dfText, tableGroup.Key, fieldNames)
                : "";

            if (!string.IsNullOrWhiteSpace(block))
            {
                sb.AppendLine(block.TrimEnd());
            }
            else
            {
                // Fallback regenerates ADD FIELD from the parsed definition
                // (lossier, but used when the raw text isn't available).
                var table = FindTable(refTables, tableGroup.Key);
                if (table != null)
                {
                    foreach (var fieldName in fieldNames)
                    {
                        var field = table.Fields.FirstOrDefault(f => f.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
                        // Field names not present in the parsed table are skipped silently.
                        if (field != null)
                            sb.AppendLine(GenerateAddField(field, tableGroup.Key).TrimEnd());
                    }
                }
            }

            sb.AppendLine();
        }

        // Add missing indexes
        foreach (var tableGroup in safeDiffs.Where(d => d.Category == DiffCategory.MissingIndex).GroupBy(d => d.TableName))
        {
            var indexNames = tableGroup.Select(d => d.ObjectName).Where(n => n != null).ToList();
            var dfText = FindTable(rawTables, tableGroup.Key);
            var block = dfText != null
                ? DfTableFilter.ExtractIndexes(dfText, tableGroup.Key, indexNames)
                : "";

            if (!string.IsNullOrWhiteSpace(block))
            {
                sb.AppendLine(block.TrimEnd());
            }
            else
            {
                // Fallback: regenerate ADD INDEX from the parsed definition.
                var table = FindTable(refTables, tableGroup.Key);
                if (table != null)
                {
                    foreach (var indexName in indexNames)
                    {
                        var index = table.Indexes.FirstOrDefault(i => i.Name.Equals(indexName, StringComparison.OrdinalIgnoreCase));
                        if (index != null)
                            sb.AppendLine(GenerateAddIndex(index, tableGroup.Key).TrimEnd());
                    }
                }
            }

            sb.AppendLine();
        }

        // Widen SQL-side MAX-WIDTH
        foreach (var diff in safeDiffs.Where(d => d.Category == DiffCategory.SqlWidthTooSmall))
        {
            // A reference width that does not parse, or is zero or negative, emits nothing for
            // that diff.
            if (int.TryParse(diff.ReferenceValue, out var width) && width > 0)
            {
                sb.AppendLine($"UPDATE FIELD \"{diff.ObjectName}\" OF \"{diff.TableName}\"");
                sb.AppendLine($"  MAX-WIDTH {width}");
                sb.AppendLine();
            }
        }

        // Widen FORMAT
        foreach (var diff in safeDiffs.Where(d => d.Category == DiffCategory.FormatNarrower))
        {
            // A blank reference FORMAT emits nothing. The value is quoted as-is, with no escaping.
            if (!string.IsNullOrWhiteSpace(diff.ReferenceValue))
            {
                sb.AppendLine($"UPDATE FIELD \"{diff.ObjectName}\" OF \"{diff.TableName}\"");
                sb.AppendLine($"  FORMAT \"{diff.ReferenceValue}\"");
                sb.AppendLine();
            }
        }

        // Set DECIMALS to the reference value
        foreach (var diff in safeDiffs.Where(d => d.Category == DiffCategory.DecimalsFewer))
        {
            // Zero is accepted here, so a reference of 0 emits "DECIMALS 0". A negative or
            // unparsable value is skipped.
            if (int.TryParse(diff.ReferenceValue, out var decimals) && decimals >= 0)
            {
                sb.AppendLine($"UPDATE FIELD \"{diff.ObjectName}\" OF \"{diff.TableName}\"");
                sb.AppendLine($"  DECIMALS {decimals}");
                sb.AppendLine();
            }
        }

        // The trailer closes every document, including the slices. Its cpstream value must stay in
        // step with the Latin-1 encoding used to write the file.
        sb.AppendLine(".");
        sb.AppendLine("PSC");
        sb.AppendLine("cpstream=ISO8859-1");
        sb.AppendLine(".");
        sb.AppendLine("0000000000");

        return sb.ToString();
    }

    /// <summary>
    /// One file per changed table, keyed by table name.
    ///
    /// The combined <see cref="GenerateApplyDf"/> of a database is a single apply
    /// document; these are the same content, split per table
    /// (<c>tables/&lt;db&gt;_&lt;table&gt;.df</c>), so a specific table's delta can be reviewed or
    /// hand-applied without wading through every other table in the run.
    ///
    /// Each slice is built from that one table's own diffs, so the slices share no
    /// statements and concatenated they add up to the same adds/widenings as the
    /// combined file. The combined file remains the one to apply -- these are not
    /// a replacement for it.
    /// </summary>
    public static IReadOnlyDictionary<string, string> GenerateApplyDfPerTable(
        string dbName,
        IEnumerable<SchemaDiff> diffs,
        Dictionary<string, List<TableDefinition>> reference,
        Dictionary<string, string>? rawTables)
    {
        // Table names are grouped case-insensitively. The key keeps the casing of the first diff
        // seen, so "Cust" and "CUST" form one slice.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var group in diffs.Where(d => d.GeneratesApply)
                                   .GroupBy(d => d.TableName, StringComparer.OrdinalIgnoreCase))
        {
            // The whole GenerateApplyDf runs per table, so each slice repeats the header, the
            // timestamp and the trailer.
            result[group.Key] = GenerateApplyDf(dbName, group.ToList(), reference, rawTables);
        }

        return result;
    }

    /// <summary>File name for one table's slice, <c>&lt;db&gt;_&lt;table&gt;.df</c> in lower case.</summary>
    public static string PerTableFileName(string dbName, string tableName)
        => dbName.ToLowerInvariant() + "_" + tableName.ToLowerInvariant() + ".df";

    /// <summary>
    /// Fallback: rebuild an <c>ADD TABLE</c> block from the parsed
    /// <see cref="TableDefinition"/>. Lossy -- it carries only what the parser
    /// models. Used only when the raw .df text for the table isn't in hand.
    /// </summary>
    private static string GenerateAddTableFromDefinition(TableDefinition table)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"ADD TABLE \"{table.Name}\"");
        // Unlike the stub and index fallbacks, this uses the table's own parsed Area.
        sb.AppendLine($"  AREA \"{table.Area}\"");
        if (!string.IsNullOrWhiteSpace(table.Label)) sb.AppendLine($"  LABEL \"{DfQuote(table.Label)}\"");
        if (!string.IsNullOrWhiteSpace(table.Description)) sb.AppendLine($"  DESCRIPTION \"{DfQuote(table.Description)}\"");
        sb.AppendLine();

        foreach (var field in table.Fields)
            sb.AppendLine(GenerateAddField(field, table.Name));

        foreach (var index in table.Indexes)
            sb.AppendLine(GenerateAddIndex(index, table.Name));

        return sb.ToString();
    }

    /// <summary>
    /// One table's <c>.df</c> text from the raw-reference view, or null when this
    /// database has no raw text loaded.
    /// </summary>
    private static string? FindTable(Dictionary<string, string>? rawTables, string name)
        => rawTables?.GetValueOrDefault(name);

    /// <summary>
    /// This is a case-insensitive linear search. A null list gives null, which sends callers to the
    /// next fallback.
    /// </summary>
    private static TableDefinition? FindTable(List<TableDefinition>? tables, string name)
    {
        return tables?.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    private static string DfQuote(string value) => value.Replace("\"", "\"\"");

    private static string GenerateAddField(FieldDefinition field, string tableName)
    {
        var sb = new System.Text.StringBuilder();
        // DataType is written unquoted, straight from the parsed value.
        sb.AppendLine($"ADD FIELD \"{field.Name}\" OF \"{tableName}\" AS {field.DataType}");

        if (!string.IsNullOrWhiteSpace(field.Format))
            sb.AppendLine($"  FORMAT \"{DfQuote(field.Format)}\"");
        if (!string.IsNullOrWhiteSpace(field.Initial))
            sb.AppendLine($"  INITIAL \"{DfQuote(field.Initial)}\"");
        if (!string.IsNullOrWhiteSpace(field.Label))
            sb.AppendLine($"  LABEL \"{DfQuote(field.Label)}\"");
        if (!string.IsNullOrWhiteSpace(field.ColumnLabel))
            sb.AppendLine($"  COLUMN-LABEL \"{DfQuote(field.ColumnLabel)}\"");
        // A MaxWidth of zero or less is treated as unset and omitted.
        if (field.MaxWidth > 0)
            sb.AppendLine($"  MAX-WIDTH {field.MaxWidth}");
        // EXTENT is written only above 1. An extent of 0 or 1 means a scalar field here.
        if (field.Extent > 1)
            sb.AppendLine($"  EXTENT {field.Extent}");
        if (field.Mandatory)
            sb.AppendLine("  MANDATORY");
        if (!string.IsNullOrWhiteSpace(field.ValidationExpression))
            sb.AppendLine($"  VALEXP \"{DfQuote(field.ValidationExpression)}\"");
        if (!string.IsNullOrWhiteSpace(field.ValidationMessage))
            sb.AppendLine($"  VALMSG \"{DfQuote(field.ValidationMessage)}\"");
        if (!string.IsNullOrWhiteSpace(field.Help))
            sb.AppendLine($"  HELP \"{DfQuote(field.Help)}\"");

        // CLOB/BLOB fields need LOB options
        if (field.DataType.Equals("clob", StringComparison.OrdinalIgnoreCase))
        {
            sb.AppendLine($"  LOB-AREA \"Schema Area\"");
            sb.AppendLine($"  CLOB-CODEPAGE \"ISO8859-1\"");
            sb.AppendLine($"  CLOB-COLLATION \"basic\"");
            sb.AppendLine($"  CLOB-TYPE 1");
        }
        else if (field.DataType.Equals("blob", StringComparison.OrdinalIgnoreCase))
        {
            sb.AppendLine($"  LOB-AREA \"Schema Area\"");
        }

        sb.AppendLine();
        return sb.ToString();
    }

    private static string GenerateAddIndex(IndexDefinition index, string tableName)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"ADD INDEX \"{index.Name}\" ON \"{tableName}\"");
        // The area is fixed. IndexDefinition carries no area of its own in this path.
        sb.AppendLine($"  AREA \"Schema Area\"");

        if (index.Unique)
            sb.AppendLine("  UNIQUE");
        if (index.Primary)
            sb.AppendLine("  PRIMARY");

        // Every index field is written ASCENDING, whatever order the reference used.
        foreach (var field in index.Fields)
            sb.AppendLine($"  INDEX-FIELD \"{field}\" ASCENDING");

        sb.AppendLine();
        return sb.ToString();
    }

    private static string GenerateWarnings(List<SchemaDiff> diffs)
    {
        var manual = diffs.Where(d => d.IsManual).ToList();
        // An empty return makes GenerateAsync delete any stale warnings.txt.
        if (manual.Count == 0) return string.Empty;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("=== SCHEMA MIGRATION WARNINGS ===");
        sb.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();
        sb.AppendLine("These issues CANNOT be resolved automatically and require manual intervention:");
        sb.AppendLine();

        foreach (var d in manual)
        {
            // Only ExtentSmaller is marked ⚠. Every other manual diff is marked ✗.
            var severity = d.Category == DiffCategory.ExtentSmaller ? "⚠" : "✗";
            sb.AppendLine($"{severity} [{d.DatabaseName}] {d.TableName}.{d.ObjectName ?? "(table)"}");
            sb.AppendLine($"   {d.Description}");
            // The comparison line needs both values. If either is null, only the description is
            // shown.
            if (d.ReferenceValue != null && d.ClientValue != null)
                sb.AppendLine($"   Reference: {d.ReferenceValue}  |  Client: {d.ClientValue}");
            sb.AppendLine();

            if (d.Category == DiffCategory.ExtentSmaller)
                sb.AppendLine("   → EXTENT is part of the stored record layout: dump the table, load a .df with the new extent, reload. Cannot be done online.");
            if (d.Category == DiffCategory.TypeMismatch)
                sb.AppendLine("   → Type mismatch requires manual schema redesign.");
            sb.AppendLine();
        }

        sb.AppendLine("=== END WARNINGS ===");
        return sb.ToString();
    }

    private static async Task GenerateSourceUpdates(List<SchemaDiff> diffs, Dictionary<string, List<TableDefinition>> reference, string outputDir)
    {
        // These four categories are differences where the client may be ahead of the reference.
        // They feed source-update.json, not apply.df.
        var sourceDiffs = diffs.Where(d =>
            d.Category is DiffCategory.WidthLarger or DiffCategory.LabelDifferent
            or DiffCategory.HelpDifferent or DiffCategory.FormatDifferent).ToList();

        // Always clear the previous run's output so the folder reflects *this* run
        // only. Otherwise tables that no longer differ linger as stale
        // source-update candidates.
        if (Directory.Exists(outputDir))
            foreach (var stale in Directory.GetFiles(outputDir, "source-update.json", SearchOption.AllDirectories))
                File.Delete(stale);

        // The return comes after the cleanup, so a run with no candidates still leaves no old
        // source-update.json behind.
        if (sourceDiffs.Count == 0) return;

        Directory.CreateDirectory(outputDir);

        // Per-database source-update.json
        foreach (var group in sourceDiffs.GroupBy(d => d.DatabaseName))
        {
            var dbDir = Path.Combine(outputDir, group.Key);
            Directory.CreateDirectory(dbDir);

            // Anonymous-type property names become the JSON keys, so renaming one changes the file
            // format.
            var entries = group.Select(d => new
            {
                table = d.TableName,
                field = d.ObjectName,
                type = d.Category.ToString(),
                description = d.Description,
                referenceValue = d.ReferenceValue,
                clientValue = d.ClientValue
            }).ToList();

            var json = System.Text.Json.JsonSerializer.Serialize(entries, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });

            await File.WriteAllTextAsync(Path.Combine(dbDir, "source-update.json"), json);
        }

        // global readme
        var readme = new System.Text.StringBuilder();
        readme.AppendLine("=== SOURCE UPDATE CANDIDATES ===");
        readme.AppendLine("These items exist in the client but differ from the reference.");
        readme.AppendLine("Review them and consider re-embedding in the next reference version.");
        readme.AppendLine();

        // The readme lists every database's candidates in one file at the folder root.
        foreach (var d in sourceDiffs)
        {
            readme.AppendLine($"[{d.DatabaseName}] {d.TableName}.{d.ObjectName ?? "(table)"}");
            readme.AppendLine($"  {d.Description}");
            readme.AppendLine();
        }

        await File.WriteAllTextAsync(Path.Combine(outputDir, "README.txt"), readme.ToString());
    }

    private static string GenerateReport(SchemaComparisonResult comparison)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# Migration Report");
        sb.AppendLine();
        sb.AppendLine($"**Generated:** {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();
        sb.AppendLine("## Summary");
        sb.AppendLine();
        sb.AppendLine($"| Metric | Value |");
        sb.AppendLine($"| --- | --- |");
        sb.AppendLine($"| Total Tables | {comparison.TotalTables} |");
        sb.AppendLine($"| Matching | {comparison.MatchingTables} |");
        sb.AppendLine($"| Differing | {comparison.DifferingTables} |");
        sb.AppendLine($"| Safe to Apply | {comparison.ApplyCount} |");
        sb.AppendLine($"| Warnings | {comparison.WarningCount} |");
        sb.AppendLine($"| Source Updates | {comparison.SourceUpdateCount} |");
        sb.AppendLine();

        // Databases are sorted by name so the report order is stable between runs.
        foreach (var (dbName, diffs) in comparison.DiffsByDatabase.OrderBy(d => d.Key))
        {
            var newTables   = diffs.Where(d => d.Category == DiffCategory.MissingTable).ToList();
            var newFields   = diffs.Where(d => d.Category == DiffCategory.MissingField).ToList();
            var newIndexes  = diffs.Where(d => d.Category == DiffCategory.MissingIndex).ToList();
            var manual      = diffs.Where(d => d.IsManual).ToList();
            // This filter must match the category set in GenerateSourceUpdates, or the report and
            // the JSON would disagree.
            var srcUpdates  = diffs.Where(d => d.Category is DiffCategory.WidthLarger or DiffCategory.LabelDifferent or DiffCategory.HelpDifferent or DiffCategory.FormatDifferent).ToList();

            // A database with nothing in these five lists gets no section at all.
            if (newTables.Count + newFields.Count + newIndexes.Count + manual.Count + srcUpdates.Count == 0)
                continue;

            sb.AppendLine($"## {dbName.ToUpper()}");
            sb.AppendLine();

            if (newTables.Count > 0)
            {
                sb.AppendLine($"### New Tables ({newTables.Count})");
                sb.AppendLine();
                foreach (var d in newTables.OrderBy(t => t.TableName))
                    sb.AppendLine($"- **{d.TableName}** — {d.Description}");
                sb.AppendLine();
            }

            if (newFields.Count > 0)
            {
                sb.AppendLine($"### New Fields ({newFields.Count})");
                sb.AppendLine();
                foreach (var g in newFields.GroupBy(f => f.TableName).OrderBy(g => g.Key))
                {
                    sb.AppendLine($"**{g.Key}**");
                    foreach (var f in g.OrderBy(f => f.ObjectName))
                        sb.AppendLine($"- `{f.ObjectName}` — {f.Description}");
                    sb.AppendLine();
                }
            }

            if (newIndexes.Count > 0)
            {
                sb.AppendLine($"### New Indexes ({newIndexes.Count})");
                sb.AppendLine();
                foreach (var g in newIndexes.GroupBy(i => i.TableName).OrderBy(g => g.Key))
                {
                    sb.AppendLine($"**{g.Key}**");
                    foreach (var i in g.OrderBy(i => i.ObjectName))
                        sb.AppendLine($"- `{i.ObjectName}` {(i.ReferenceValue != null ? "(" + i.ReferenceValue + ")" : "")}");
                    sb.AppendLine();
                }
            }

            if (manual.Count > 0)
            {
                sb.AppendLine($"### ⚠ Warnings ({manual.Count})");
                sb.AppendLine();
                foreach (var d in manual.OrderBy(w => w.TableName).ThenBy(w => w.ObjectName))
                {
                    // ObjectName is not defaulted here as it is elsewhere, so a table-level
                    // warning prints with an empty name after the dot.
                    sb.AppendLine($"- **{d.TableName}.{d.ObjectName}**: {d.Description}");
                    if (d.ReferenceValue != null && d.ClientValue != null)
                        sb.AppendLine($"  - Reference: `{d.ReferenceValue}` → Client: `{d.ClientValue}`");
                }
                sb.AppendLine();
            }

            if (srcUpdates.Count > 0)
            {
                sb.AppendLine($"### Source Update Candidates ({srcUpdates.Count})");
                sb.AppendLine();
                foreach (var d in srcUpdates.OrderBy(s => s.TableName).ThenBy(s => s.ObjectName))
                    sb.AppendLine($"- **{d.TableName}.{d.ObjectName ?? "(table)"}**: {d.Description}");
                sb.AppendLine();
            }
        }

        return sb.ToString();
    }
}
