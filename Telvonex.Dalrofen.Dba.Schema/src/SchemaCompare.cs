using System;
using System.Collections.Generic;
using System.Linq;

namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>
/// Options controlling how <see cref="SchemaComparer"/> compares two schema dictionaries.
/// Lets a caller compare a richer source (e.g. a consolidated <c>df</c> parse with formats,
/// decimals and extents) against a leaner one (e.g. a bare <c>_file</c> catalog).
/// </summary>
public sealed record SchemaCompareOptions
{
    /// <summary>Compare data types. Default <c>true</c>.</summary>
    public bool CompareTypes { get; init; } = true;

    /// <summary>Compare formatted width. Default <c>true</c>.</summary>
    public bool CompareFormatWidth { get; init; } = true;

    /// <summary>Compare decimal precision. Default <c>true</c>.</summary>
    public bool CompareDecimals { get; init; } = true;

    /// <summary>Compare array extents. Default <c>true</c>.</summary>
    public bool CompareExtent { get; init; } = true;

    /// <summary>Compare indexes. Default <c>true</c>.</summary>
    public bool CompareIndexes { get; init; } = true;

    /// <summary>
    /// Report fields/tables that exist only on the live side. Default <c>true</c>. Set this
    /// <c>false</c> when comparing against a SQL-catalog view, which also surfaces Dalrofen's
    /// internal residue tables and hidden columns that have no reference analog.
    /// </summary>
    public bool ReportExtras { get; init; } = true;

    /// <summary>Full comparison against a rich <c>df</c> schema (all checks on).</summary>
    public static SchemaCompareOptions Full { get; } = new();

    /// <summary>
    /// Comparison against a SQL-catalog (<c>INFORMATION_SCHEMA</c>) view. SQL types format
    /// numeric widths, lengths and scales into each type string (e.g. <c>DECIMAL(21,6)</c>,
    /// <c>VARCHAR(60)</c>, <c>DATE(10)</c>), so <see cref="CompareFormatWidth"/> and
    /// <see cref="CompareDecimals"/> would always fire spuriously and are turned off. The
    /// catalog also carries no extent or index metadata, so <see cref="CompareExtent"/> and
    /// <see cref="CompareIndexes"/> are off, and <see cref="ReportExtras"/> is off to skip
    /// internal residue the reference holds no analog for.
    /// </summary>
    public static SchemaCompareOptions SqlCatalog { get; } = new()
    {
        CompareFormatWidth = false,
        CompareDecimals = false,
        CompareExtent = false,
        CompareIndexes = false,
        ReportExtras = false,
    };
}

public class SchemaComparer
{
    private readonly SchemaCompareOptions _options;

    public SchemaComparer() : this(SchemaCompareOptions.Full) { }

    public SchemaComparer(SchemaCompareOptions options)
    {
        _options = options;
    }

    public SchemaComparisonResult Compare(
        Dictionary<string, List<TableDefinition>> reference,
        Dictionary<string, List<TableDefinition>> live)
    {
        var result = new SchemaComparisonResult();

        // Compare tables in each database
        var allDbs = reference.Keys.Union(live.Keys, StringComparer.OrdinalIgnoreCase);

        foreach (var dbName in allDbs)
        {
            var refTables = reference.GetValueOrDefault(dbName) ?? new List<TableDefinition>();
            var liveTables = live.GetValueOrDefault(dbName) ?? new List<TableDefinition>();

            var diffs = CompareDatabase(dbName, refTables, liveTables);
            result.DiffsByDatabase[dbName] = diffs;
        }

        // Count totals — count unique identifiers (db.table)
        var allTableKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dbName in allDbs)
        {
            var refTables = reference.GetValueOrDefault(dbName) ?? new List<TableDefinition>();
            var liveTables = live.GetValueOrDefault(dbName) ?? new List<TableDefinition>();
            foreach (var t in refTables) allTableKeys.Add(dbName + "." + t.Name);
            foreach (var t in liveTables) allTableKeys.Add(dbName + "." + t.Name);
        }

        result.TotalTables = allTableKeys.Count;
        result.DifferingTables = result.DiffsByDatabase.SelectMany(kv => kv.Value)
            .Select(d => d.DatabaseName + "." + d.TableName)
            .Distinct(StringComparer.OrdinalIgnoreCase).Count();
        result.MatchingTables = result.TotalTables - result.DifferingTables;

        // Compute counts for reporting
        var allDiffs = result.DiffsByDatabase.SelectMany(kv => kv.Value).ToList();
        result.ApplyCount = allDiffs.Count(d => d.GeneratesApply);
        result.WarningCount = allDiffs.Count(d => d.IsManual);
        result.SourceUpdateCount = allDiffs.Count(d => d.Category is
            DiffCategory.WidthLarger or DiffCategory.ExtraTable or
            DiffCategory.ExtraField or DiffCategory.ExtraIndex);

        return result;
    }

    private List<SchemaDiff> CompareDatabase(
        string dbName,
        List<TableDefinition> refTables,
        List<TableDefinition> liveTables)
    {
        var diffs = new List<SchemaDiff>();
        var refTableMap = refTables.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        var liveTableMap = liveTables.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

        // Find missing tables (in reference but not in live)
        foreach (var (tableName, refTable) in refTableMap)
        {
            if (!liveTableMap.ContainsKey(tableName))
            {
                diffs.Add(new SchemaDiff
                {
                    DatabaseName = dbName,
                    TableName = tableName,
                    Category = DiffCategory.MissingTable,
                    Description = $"Table '{tableName}' is in reference but missing from client"
                });
                continue;
            }

            var liveTable = liveTableMap[tableName];
            var tableDiffs = CompareTable(dbName, refTable, liveTable);
            diffs.AddRange(tableDiffs);
        }

        // Find extra tables in live
        foreach (var (tableName, liveTable) in liveTableMap)
        {
            var isSchemaVersion = tableName.Equals("SchemaVersion", StringComparison.OrdinalIgnoreCase);
            var skip = isSchemaVersion || !_options.ReportExtras;
            if (!skip && !refTableMap.ContainsKey(tableName))
            {
                diffs.Add(new SchemaDiff
                {
                    DatabaseName = dbName,
                    TableName = tableName,
                    Category = DiffCategory.ExtraTable,
                    Description = $"Table '{tableName}' exists in client but not in reference (candidate for source-update)"
                });
            }
        }

        return diffs;
    }

    private List<SchemaDiff> CompareTable(
        string dbName,
        TableDefinition reference,
        TableDefinition live)
    {
        var diffs = new List<SchemaDiff>();

        var refFieldMap = reference.Fields.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);
        var liveFieldMap = live.Fields.ToDictionary(f => f.Name, StringComparer.OrdinalIgnoreCase);

        // Find missing fields
        foreach (var (fieldName, refField) in refFieldMap)
        {
            if (!liveFieldMap.ContainsKey(fieldName))
            {
                diffs.Add(new SchemaDiff
                {
                    DatabaseName = dbName,
                    TableName = reference.Name,
                    ObjectName = fieldName,
                    Category = DiffCategory.MissingField,
                    Description = $"Field '{reference.Name}.{fieldName}' ({refField.DataType}) is missing from client",
                    ReferenceValue = refField.DataType + " " + refField.Format,
                });
                continue;
            }

            var liveField = liveFieldMap[fieldName];

            // Check type — a differing declared type (compared case-insensitively) is reported
            // on its own; the remaining checks are skipped for that field.
            if (_options.CompareTypes
                && !string.IsNullOrEmpty(liveField.DataType)
                && !refField.DataType.Equals(liveField.DataType, StringComparison.OrdinalIgnoreCase))
            {
                diffs.Add(new SchemaDiff
                {
                    DatabaseName = dbName,
                    TableName = reference.Name,
                    ObjectName = fieldName,
                    Category = DiffCategory.TypeMismatch,
                    Description = $"Field '{reference.Name}.{fieldName}' type differs: reference={refField.DataType}, client={liveField.DataType}",
                    ReferenceValue = refField.DataType,
                    ClientValue = liveField.DataType,
                });
                continue;
            }

            // Check format/width only for character fields when both sides expose a width.
            if (_options.CompareFormatWidth
                && refField.DataType.Equals("character", StringComparison.OrdinalIgnoreCase)
                && refField.Width > 0
                && liveField.Width > 0)
            {
                if (liveField.Width < refField.Width)
                {
                    // Narrower FORMAT — the live column is too small. Dalrofen's UPDATE FIELD can fix it online.
                    diffs.Add(new SchemaDiff
                    {
                        DatabaseName = dbName,
                        TableName = reference.Name,
                        ObjectName = fieldName,
                        Category = DiffCategory.FormatNarrower,
                        Description = $"Field '{reference.Name}.{fieldName}': client FORMAT {liveField.Format} (width {liveField.Width}) is narrower than reference {refField.Format} (width {refField.Width}). Widened online by UPDATE FIELD.",
                        ReferenceValue = refField.Format,
                        ClientValue = liveField.Format,
                    });
                }
                else if (liveField.Width > refField.Width)
                {
                    diffs.Add(new SchemaDiff
                    {
                        DatabaseName = dbName,
                        TableName = reference.Name,
                        ObjectName = fieldName,
                        Category = DiffCategory.WidthLarger,
                        Description = $"Field '{reference.Name}.{fieldName}': client width ({liveField.Width}) > reference ({refField.Width}). Candidate for source-update.",
                        ReferenceValue = refField.Width.ToString(),
                        ClientValue = liveField.Width.ToString(),
                    });
                }
            }

            // Check MAX-WIDTH — internal cell size separate from display width. A smaller MAX-WIDTH
            // makes rows exceeding it unreadable over SQL. Compared regardless of type.
            if (refField.MaxWidth > 0 && liveField.MaxWidth > 0 && liveField.MaxWidth < refField.MaxWidth)
            {
                diffs.Add(new SchemaDiff
                {
                    DatabaseName = dbName,
                    TableName = reference.Name,
                    ObjectName = fieldName,
                    Category = DiffCategory.SqlWidthTooSmall,
                    Description = $"Field '{reference.Name}.{fieldName}': client MAX-WIDTH ({liveField.MaxWidth}) < reference ({refField.MaxWidth}). SQL cannot read rows exceeding it; widened in place by apply.df.",
                    ReferenceValue = refField.MaxWidth.ToString(),
                    ClientValue = liveField.MaxWidth.ToString(),
                });
            }

            // Check decimals/length-scale
            if (_options.CompareDecimals
                && refField.DataType.Equals("decimal", StringComparison.OrdinalIgnoreCase)
                && refField.Decimals != liveField.Decimals)
            {
                // A column with *fewer* decimals than reference can lose precision; apply.df can
                // raise the scale with UPDATE FIELD online. Only *more* decimals than reference is
                // the export-source drift that needs a source-update back to the Configuration.
                if (liveField.Decimals < refField.Decimals)
                {
                    diffs.Add(new SchemaDiff
                    {
                        DatabaseName = dbName,
                        TableName = reference.Name,
                        ObjectName = fieldName,
                        Category = DiffCategory.DecimalsFewer,
                        Description = $"Field '{reference.Name}.{fieldName}': client decimals ({liveField.Decimals}) < reference ({refField.Decimals}). Raised online by UPDATE FIELD.",
                        ReferenceValue = refField.Decimals.ToString(),
                        ClientValue = liveField.Decimals.ToString(),
                    });
                }
                else
                {
                    diffs.Add(new SchemaDiff
                    {
                        DatabaseName = dbName,
                        TableName = reference.Name,
                        ObjectName = fieldName,
                        Category = DiffCategory.WidthLarger,
                        Description = $"Field '{reference.Name}.{fieldName}': client decimals ({liveField.Decimals}) > reference ({refField.Decimals})",
                        ReferenceValue = refField.Decimals.ToString(),
                        ClientValue = liveField.Decimals.ToString(),
                    });
                }
            }

            // Check extent
            if (_options.CompareExtent && refField.Extent != liveField.Extent)
            {
                // Only "client has MORE extent than reference" needs a source-update; "client has
                // less" needs a dump/reload (Dalrofen can't ADD extent dimensions online) and goes
                // to the manual bucket.
                var clientHasMore = liveField.Extent > refField.Extent;
                diffs.Add(new SchemaDiff
                {
                    DatabaseName = dbName,
                    TableName = reference.Name,
                    ObjectName = fieldName,
                    Category = clientHasMore ? DiffCategory.ExtentBigger : DiffCategory.ExtentSmaller,
                    Description = clientHasMore
                        ? $"Field '{reference.Name}.{fieldName}': client EXTENT ({liveField.Extent}) > reference ({refField.Extent})"
                        : $"Field '{reference.Name}.{fieldName}': client EXTENT ({liveField.Extent}) < reference ({refField.Extent}). Needs dump/reload to widen.",
                    ReferenceValue = refField.Extent.ToString(),
                    ClientValue = liveField.Extent.ToString(),
                });
            }
        }

        // Find extra fields in live
        foreach (var (fieldName, liveField) in liveFieldMap)
        {
            if (_options.ReportExtras && !refFieldMap.ContainsKey(fieldName))
            {
                diffs.Add(new SchemaDiff
                {
                    DatabaseName = dbName,
                    TableName = reference.Name,
                    ObjectName = fieldName,
                    Category = DiffCategory.ExtraField,
                    Description = $"Field '{reference.Name}.{fieldName}' ({liveField.DataType}) exists in client but not in reference",
                    ClientValue = liveField.DataType + " " + liveField.Format,
                });
            }
        }

        if (!_options.CompareIndexes) return diffs;

        // Compare indexes
        var refIndexes = reference.Indexes ?? new List<IndexDefinition>();
        var liveIndexes = live.Indexes ?? new List<IndexDefinition>();

        var refIndexNames = refIndexes.Select(i => i.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var liveIndexNames = liveIndexes.Select(i => i.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var refIndex in refIndexes)
        {
            if (!liveIndexNames.Contains(refIndex.Name))
            {
                diffs.Add(new SchemaDiff
                {
                    DatabaseName = dbName,
                    TableName = reference.Name,
                    ObjectName = refIndex.Name,
                    Category = DiffCategory.MissingIndex,
                    Description = $"Index '{reference.Name}.{refIndex.Name}' is missing from client",
                    ReferenceValue = string.Join(", ", refIndex.Fields)
                });
            }
        }

        foreach (var liveIndex in liveIndexes)
        {
            // An extra index is just a performance addition and proposes no schema change — the
            // same rationale that suppresses extra fields (and extra tables) under a
            // SqlCatalog-style "required-only" comparison.
            if (_options.ReportExtras && !refIndexNames.Contains(liveIndex.Name))
            {
                diffs.Add(new SchemaDiff
                {
                    DatabaseName = dbName,
                    TableName = reference.Name,
                    ObjectName = liveIndex.Name,
                    Category = DiffCategory.ExtraIndex,
                    Description = $"Index '{reference.Name}.{liveIndex.Name}' exists in client but not in reference",
                    ClientValue = string.Join(", ", liveIndex.Fields)
                });
            }
        }

        return diffs;
    }
}

/// <summary>
/// A single difference between the reference df schema and a client's live schema.
/// </summary>
public class SchemaDiff
{
    /// <summary>Database name (client-specific, e.g. "A", "Q")</summary>
    public string DatabaseName { get; set; } = string.Empty;

    /// <summary>Table name</summary>
    public string TableName { get; set; } = string.Empty;

    /// <summary>Object name (field/index name, or empty for table-level diffs)</summary>
    public string ObjectName { get; set; }

    /// <summary>Category of the difference</summary>
    public DiffCategory Category { get; set; }

    /// <summary>Human-readable description</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>Reference value (from df dictionary)</summary>
    public string? ReferenceValue { get; set; }

    /// <summary>Client value (from live database)</summary>
    public string? ClientValue { get; set; }

    /// <summary>True if this diff should generate an apply.df.txt line</summary>
    public bool GeneratesApply =>
        Category is DiffCategory.MissingTable or
        DiffCategory.MissingField or
        DiffCategory.MissingIndex or
        DiffCategory.FormatNarrower or
        DiffCategory.DecimalsFewer or
        DiffCategory.SqlWidthTooSmall;

    /// <summary>True if this diff needs manual DBA intervention (type change, dump/reload)</summary>
    public bool IsManual =>
        Category is DiffCategory.ExtentSmaller or DiffCategory.TypeMismatch;
}

/// <summary>
/// Summary of a schema comparison run.
/// </summary>
public class SchemaComparisonResult
{
    public int TotalTables { get; set; }
    public int MatchingTables { get; set; }
    public int DifferingTables { get; set; }
    public bool IsIdentical => DifferingTables == 0;

    /// <summary>Per-database diff lists. Key = database name, Value = list of diffs.</summary>
    public Dictionary<string, List<SchemaDiff>> DiffsByDatabase { get; set; } = new();

    /// <summary>Number of differences that generate apply.df.txt lines.</summary>
    public int ApplyCount { get; set; }

    /// <summary>Number of differences flagged as needing manual intervention.</summary>
    public int WarningCount { get; set; }

    /// <summary>Number of differences that suggest source-update candidates.</summary>
    public int SourceUpdateCount { get; set; }
}
