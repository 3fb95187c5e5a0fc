using System.Data;

using Microsoft.Extensions.Logging;

namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>
/// Reads the live catalog of a Progress OpenEdge database and returns the table /
/// field names observed for each table, so an authored <see cref="TableDefinition"/>
/// can be compared against what the database actually holds.
/// </summary>
/// <remarks>
/// <para>
/// Progress exposes two complementary mechanisms for catalog introspection:
/// </para>
/// <list type="number">
///   <item>
///     <b>SQL views</b> under the <c>SYSPROGRESS</c> schema (e.g.
///     <c>SELECT * FROM SYSPROGRESS.SYSTABLES</c>). Fast, but not every Progress ODBC
///     driver / DataDirect release ships them. Probed first.
///   </item>
///   <item>
///     <b>Per-table probing</b>: when the SQL views are missing, the reader issues a
///     <c>SELECT TOP 1 * FROM PUB.&lt;Table&gt;</c> per table and reads the result set
///     schema via <c>GetSchemaTable()</c>. Slower (one round-trip per table).
///   </item>
/// </list>
/// <para>
/// The result is a name-keyed dictionary with case-insensitive table keys, regardless
/// of which mechanism produced the catalog.
/// </para>
/// <para>
/// Thread-safety: <see cref="SqlCatalogReader"/> holds no per-call state. The
/// caller is responsible for serialising use of a shared <see cref="IDbConnection"/>.
/// </para>
/// </remarks>
public static class SqlCatalogReader
{
    /// <summary>
    /// Probes the live database for its catalog. Returns the live catalog
    /// (tables + fields per table), indexed case-insensitively by table.
    /// </summary>
    /// <param name="connection">An open ODBC connection (any <see cref="IDbConnection"/>).</param>
    /// <param name="tablesToCheck">
    /// The tables to probe individually when the catalog views are not available.
    /// </param>
    /// <param name="logger">Optional logger.</param>
    /// <param name="ct">Cancellation token.</param>
    public static async Task<LiveCatalog> ReadAsync(
        IDbConnection connection,
        IEnumerable<string> tablesToCheck,
        ILogger? logger = null,
        CancellationToken ct = default)
    {
        // One snapshot is filled by whichever strategy runs, and its Strategy property records
        // which one built it.
        var result = new LiveCatalog();

        // Strategy 1: SYSPROGRESS catalog views.
        if (await TryQueryViaCatalogAsync(connection, result, logger, ct))
        {
            // A successful catalog read ignores tablesToCheck entirely, so tables missing from PUB
            // are simply absent rather than probed.
            return result;
        }

        // Strategy 2: probe each expected table individually.
        logger?.LogDebug("SYSPROGRESS catalog not available, falling back to per-table probing");
        // Only reached when the catalog attempt threw; any rows it added before failing are
        // discarded so the probe output stands alone.
        result = new LiveCatalog();
        await ProbeTablesAsync(connection, tablesToCheck, result, logger, ct);
        return result;
    }

    /// <summary>
    /// Normalises Progress's verbose runtime type names (e.g. <c>"character"</c>,
    /// <c>"integer"</c>, <c>"int64"</c>, <c>"decimal"</c>, <c>"date"</c>, <c>"datetime"</c>,
    /// <c>"logical"</c>) and their SQL synonyms to one canonical vocabulary.
    /// Unknown names yield an empty string.
    /// </summary>
    public static string NormaliseSqlType(string? sqlType)
    {
        // Null, empty and whitespace-only input all map to the same empty "unknown" result as an
        // unrecognised name.
        if (string.IsNullOrWhiteSpace(sqlType)) return string.Empty;

        // Trim and lower-case first so "  VARCHAR " and "varchar" land on the same arm of the
        // switch.
        var lowered = sqlType.Trim().ToLowerInvariant();
        // Several SQL synonyms collapse to one Progress name; for example "bigint" becomes "int64"
        // and "bit" becomes "logical".
        return lowered switch
        {
            "character" or "varchar" or "char" or "lvarchar" => "character",
            "integer"  or "tinyint"  or "smallint" or "int" => "integer",
            "int64"    or "bigint"   => "int64",
            "decimal"  or "numeric"  or "real" or "float" or "double" => "decimal",
            "date" => "date",
            "timestamp" or "datetime" => "datetime",
            "datetime-tz" => "datetime-tz",
            "logical" or "boolean" or "bit" => "logical",
            "clob" or "blob" or "raw" or "recid" or "rowid" => lowered,
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Builds a table definition from the live catalog. The data type and
    /// width come straight from the live engine. Returns null when the table
    /// is not there.
    /// </summary>
    /// <remarks>
    /// Datatype and width only: no indexes are recovered this way.
    /// </remarks>
    public static TableDefinition? ToTableDefinition(LiveCatalog catalog, string tableName)
    {
        // Table keys are case-insensitive, so "Customer" finds the entry stored as "customer".
        if (!catalog.Tables.TryGetValue(tableName, out var fieldNames)) return null;
        // Widths and types may be missing for a table that is listed, so both lookups are allowed
        // to fail and leave null.
        catalog.ColumnWidths.TryGetValue(tableName, out var widths);
        catalog.ColumnTypes.TryGetValue(tableName, out var types);

        var table = new TableDefinition { Name = tableName };
        foreach (var field in fieldNames)
        {
            // A field with no recorded type gets an empty DataType, and one with no recorded width
            // gets MaxWidth 0.
            table.Fields.Add(new FieldDefinition
            {
                Name = field,
                DataType = NormaliseSqlType(types?.GetValueOrDefault(field)),
                MaxWidth = widths?.GetValueOrDefault(field) ?? 0,
            });
        }
        return table;
    }

    /// <summary>
    /// Attempts to read <c>SYSPROGRESS.SYSTABLES</c> + <c>SYSPROGRESS.SYSCOLUMNS</c>
    /// in a single pass. Returns <c>false</c> if either view is missing, with the
    /// caller falling back to per-table probing.
    /// </summary>
    private static async Task<bool> TryQueryViaCatalogAsync(
        IDbConnection connection,
        LiveCatalog    result,
        ILogger?       logger,
        CancellationToken ct)
    {
        try
        {
            // SYSTABLES first—covers every table that exists with no rows. PUB-scoped:
            // the system catalog is a join across every schema, and unqualified it
            // reported identically-named tables from other schemas in their place.
            using (IDbCommand tableCmd = connection.CreateCommand())
            {
                // Restricting to PUB keeps identically named tables owned by other schemas out of
                // the result.
                tableCmd.CommandText = @"SELECT ""_File-Name""
FROM SYSPROGRESS.SYSTABLES
WHERE ""_Owner"" = 'PUB'";

                using var tableReader = await ExecuteReaderAsync(tableCmd, ct);
                while (tableReader.Read())
                {
                    // Names are trimmed and lower-cased so later lookups and field sets line up no
                    // matter how the catalog pads or cases them.
                    var name = tableReader.GetString(0).Trim().ToLowerInvariant();
                    // Registering tables before reading columns means a table with no columns
                    // returned still appears, with an empty field set.
                    result.Tables[name] = new HashSet<string>();
                }

                // SYSCOLUMNS carries the observed types. _Data-Type is the SQL-92 keyword
                // as the engine sees it ("character"/"integer"/"int64"/"decimal"/"date"/
                // "datetime"/"logical").
                using (IDbCommand colCmd = connection.CreateCommand())
                {
                    // The four-column query is tried first; the catch below retries without
                    // _Data-Type.
                    colCmd.CommandText = @"SELECT ""_File-Name"", ""_Field-Name"", ""_Width"", ""_Data-Type""
FROM SYSPROGRESS.SYSCOLUMNS
WHERE ""_Owner"" = 'PUB'";

                    // Records whether column 3 exists, so the loop never reads an ordinal the
                    // fallback query does not return.
                    bool hasTypes = true;
                    IDataReader columnReader;
                    try
                    {
                        columnReader = await ExecuteReaderAsync(colCmd, ct);
                    }
                    catch (Exception typeEx)
                    {
                        // Some DataDirect releases don't expose _Data-Type on SYSCOLUMNS;
                        // fall back to the three-column read and let types stay empty.
                        logger?.LogDebug(typeEx, "SYSCOLUMNS has no readable _Data-Type; reading widths only");
                        // Types then stay absent for every column, and ToTableDefinition yields an
                        // empty DataType for each.
                        hasTypes = false;
                        colCmd.CommandText = @"SELECT ""_File-Name"", ""_Field-Name"", ""_Width""
FROM SYSPROGRESS.SYSCOLUMNS
WHERE ""_Owner"" = 'PUB'";
                        // If this retry also throws, the outer catch reports the whole catalog
                        // strategy as failed.
                        columnReader = await ExecuteReaderAsync(colCmd, ct);
                    }

                    using (columnReader)
                    {
                        while (columnReader.Read())
                        {
                            // Table and field are lower-cased the same way as in SYSTABLES, so a
                            // column can be matched to the table entry created above.
                            var tableName = columnReader.GetString(0).Trim().ToLowerInvariant();
                            var fieldName = columnReader.GetString(1).Trim().ToLowerInvariant();
                            // A NULL width is stored as 0, so a 0 width is ambiguous between
                            // "unreported" and a real zero.
                            var width     = columnReader.IsDBNull(2) ? 0 : Convert.ToInt32(columnReader.GetValue(2));
                            var sqlType   = hasTypes && !columnReader.IsDBNull(3)
                                ? columnReader.GetValue(3)?.ToString()?.Trim()
                                : null;

                            // Columns whose table was not returned by SYSTABLES still create a
                            // table entry here.
                            if (!result.Tables.TryGetValue(tableName, out var fields))
                            {
                                fields = new HashSet<string>();
                                result.Tables[tableName] = fields;
                            }
                            // The field set is built with ordinal comparison, which is correct
                            // only because fieldName was lower-cased first.
                            fields.Add(fieldName);

                            if (!result.ColumnWidths.TryGetValue(tableName, out var widths))
                            {
                                widths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                                result.ColumnWidths[tableName] = widths;
                            }
                            // Duplicate rows for the same field overwrite with the last width
                            // seen.
                            widths[fieldName] = width;

                            // Blank or NULL types are not recorded, so no entry means "no type
                            // reported" rather than an empty string.
                            if (!string.IsNullOrEmpty(sqlType))
                            {
                                if (!result.ColumnTypes.TryGetValue(tableName, out var types))
                                {
                                    types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                    result.ColumnTypes[tableName] = types;
                                }
                                types[fieldName] = sqlType;
                            }
                        }
                    }
                }
            }

            // Only set after both queries completed; a failure midway leaves the default "Unknown"
            // for the probe step to replace.
            result.Strategy = "SYSPROGRESS";
            logger?.LogDebug(
                "Schema queried via SYSPROGRESS catalog: {TableCount} tables found",
                result.Tables.Count);
            return true;
        }
        catch (Exception ex)
        {
            logger?.LogDebug(ex, "SYSPROGRESS catalog query failed, will fall back to probing");
            return false;
        }
    }

    /// <summary>
    /// Probes each expected table individually with a <c>SELECT TOP 1 * FROM</c>
    /// and reads the schema table from the result. Slower (one round-trip per
    /// table). A table whose probe fails is left out of the catalog.
    /// </summary>
    private static async Task ProbeTablesAsync(
        IDbConnection connection,
        IEnumerable<string> tablesToCheck,
        LiveCatalog        result,
        ILogger?           logger,
        CancellationToken  ct)
    {
        // Set before probing, so it reads "Probe" even if every table probe fails.
        result.Strategy = "Probe";

        foreach (var tableName in tablesToCheck)
        {
            // Cancellation is checked between tables, so a partly filled catalog is abandoned
            // rather than returned.
            ct.ThrowIfCancellationRequested();

            try
            {
                // Explicit PUB. qualification: an unqualified name resolves along
                // the search order, which is how a permission-scoped schema list
                // can silently shadow PUB and drift against the wrong shape.
                using var cmd = connection.CreateCommand();
                // Embedded double quotes are doubled so a table name cannot close the quoted
                // identifier; for example a"b becomes "a""b".
                cmd.CommandText = $"SELECT TOP 1 * FROM PUB.\"{tableName.Replace("\"", "\"\"")}\"";

                using var reader = await ExecuteReaderAsync(cmd, ct);
                // GetSchemaTable describes the result columns even when TOP 1 returns no rows, so
                // empty tables still report their fields.
                var table = reader.GetSchemaTable();

                var fields    = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var widths    = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var foundWidths = false;

                if (table is not null)
                {
                    // GetSchemaTable carries a ColumnSize column whenever the
                    // driver can supply one; when it is absent the widths stay
                    // empty rather than inventing a number.
                    var hasSize = table.Columns.Contains("ColumnSize");

                    foreach (DataRow row in table.Rows)
                    {
                        // A null or DBNull-free ColumnName is skipped; a DBNull value renders as
                        // an empty string and is kept.
                        var field = row["ColumnName"]?.ToString()?.Trim().ToLowerInvariant();
                        if (field is null) continue;

                        fields.Add(field);
                        if (hasSize && row["ColumnSize"] is not DBNull)
                        {
                            // ColumnSize is the driver's reported size, which may not equal the
                            // SYSCOLUMNS _Width for the same field.
                            widths[field] = Convert.ToInt32(row["ColumnSize"]);
                        }
                    }

                    // A table with fields but no reported sizes gets no ColumnWidths entry at all.
                    if (widths.Count > 0) foundWidths = true;
                }

                // Lower-cased to match the key form used by the catalog strategy.
                var key = tableName.ToLowerInvariant();
                result.Tables[key] = fields;
                if (foundWidths)
                {
                    result.ColumnWidths[key] = widths;
                }
            }
            catch (Exception ex)
            {
                // A failing probe leaves the table out, which reads to callers the same as the
                // table not existing.
                logger?.LogDebug(ex, "Probe for table PUB.{TableName} failed — treating as missing",
                    tableName);
            }
        }
    }

    /// <summary>
    /// Wrapper around <see cref="IDbCommand.ExecuteReader()"/> to keep the call site
    /// readable. The Progress ODBC driver is sync-only, so this calls the
    /// synchronous API and wraps the result in a completed task.
    /// </summary>
    private static Task<IDataReader> ExecuteReaderAsync(IDbCommand command, CancellationToken ct)
    {
        // The token is only honoured before the call; once the synchronous ExecuteReader starts it
        // cannot be cancelled.
        ct.ThrowIfCancellationRequested();
        return Task.FromResult<IDataReader>(command.ExecuteReader());
    }
}

/// <summary>
/// In-memory snapshot of what a Progress database actually contains. Table keys
/// are case-insensitive; table and field names are stored lower-cased.
/// </summary>
public sealed class LiveCatalog
{
    /// <summary>
    /// Tables present in the database. Key is the lower-cased table name; value is
    /// the set of lower-cased field names for that table.
    /// </summary>
    public Dictionary<string, HashSet<string>> Tables { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Column storage widths from the catalog (<c>SYSCOLUMNS._Width</c> or
    /// <c>SchemaTable.ColumnSize</c>), keyed table → lower-cased field → width.
    /// Populated only when the catalog can supply it; absent entries mean the
    /// engine could not report a width for that column.
    /// </summary>
    public Dictionary<string, Dictionary<string, int>> ColumnWidths { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Observed column types exactly as the source engine reports them, keyed
    /// table → lower-cased field → verbatim type string (<c>SYSCOLUMNS._Data-Type</c>).
    /// Populated only when the catalog views could supply them; absent entries mean
    /// the engine reported no type for that column.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> ColumnTypes { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Strategy used to build the snapshot (<c>"SYSPROGRESS"</c> or <c>"Probe"</c>).
    /// </summary>
    public string Strategy { get; set; } = "Unknown";
}
