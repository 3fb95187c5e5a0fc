using System.Data;
using Telvonex.Dalrofen.Dba.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>
/// Scoped compliance comparison: one physical database, one explicit list of its tables,
/// compared against the shared reference schema for those same tables only. The caller
/// supplies an already-open <see cref="IDbConnection"/> pointed at the database it wants to
/// check; the live catalog is read over that connection only.
/// </summary>
public static class ScopedSchemaCheck
{
    /// <summary>
    /// Compares <paramref name="databaseName"/>'s catalog — read from
    /// <paramref name="connection"/> — against the reference schema for that same database
    /// name, limited to <paramref name="tableNames"/>. The caller connects and disconnects.
    /// </summary>
    /// <param name="databaseName">The reference schema's database-name key.</param>
    /// <param name="tableNames">The explicit table names to compare (case-insensitive); tables the database has but this list doesn't name are ignored.</param>
    /// <param name="connection">An already-open connection to the database being compared — caller owns connect/disconnect.</param>
    public static async Task<ScopedSchemaResult> RunAsync(
        string databaseName,
        IEnumerable<string> tableNames,
        IDbConnection connection,
        ILogger? logger = null,
        CancellationToken ct = default)
    {
        // Distinct + case-insensitive: "Customer" and "customer" are the same table here.
        var requested = tableNames.Select(t => t.Trim().ToLowerInvariant()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // The reference is loaded once per process. LoadAsync gives the parsed model;
        // LoadRawTableDfAsync gives each table's original definition text.
        var (refByDb, rawByDb) = await Reference.Value;

        // A database name missing from the reference leaves refDb null, so every requested table
        // ends up in notInReference.
        refByDb.TryGetValue(databaseName, out var refDb);       // may be null — see below
        rawByDb.TryGetValue(databaseName, out var rawByTable);

        // 1. Reference definition for exactly the tables this caller asked for.
        var refTables = new List<TableDefinition>();
        var rawForDb = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var notInReference = new List<string>();
        foreach (var name in requested)
        {
            // Requested names are already lower-case; matching stays case-insensitive because
            // reference table names may differ in case.
            var table = refDb?.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (table == null)
            {
                notInReference.Add(name);
            }
            else
            {
                refTables.Add(table);
                // Raw text is optional per table; a table with no raw entry is still compared, but
                // GenerateApplyDf has only the parsed model for it.
                if (rawByTable != null && rawByTable.TryGetValue(table.Name, out var raw))
                {
                    rawForDb[table.Name] = raw;
                }
            }
        }

        // 2. The database's catalog, read over the caller's connection and adapted into
        //    TableDefinition models.
        var catalog = await SqlCatalogReader.ReadAsync(connection, requested, logger, ct);
        // Live tables are looked up only for reference tables, by lower-cased name; tables absent
        // from the catalog are dropped by OfType, which leaves them to the comparer as missing.
        var liveTables = refTables
            .Select(t => SqlCatalogReader.ToTableDefinition(catalog, t.Name.ToLowerInvariant()))
            .OfType<TableDefinition>().ToList();

        // 3. Single-DB comparison with the existing comparer.
        var comparer = new SchemaComparer(SchemaCompareOptions.SqlCatalog);
        // Both sides are wrapped under the same single database key, so the multi-database
        // comparer sees exactly one database.
        var referenceDb = new Dictionary<string, List<TableDefinition>>(StringComparer.OrdinalIgnoreCase) { [databaseName] = refTables };
        var liveDb = new Dictionary<string, List<TableDefinition>>(StringComparer.OrdinalIgnoreCase) { [databaseName] = liveTables };
        var result = comparer.Compare(referenceDb, liveDb);
        // A database with no differences may have no entry, which is read as an empty list.
        var diffs = result.DiffsByDatabase.GetValueOrDefault(databaseName) ?? [];

        // 4. Version stamp: a database that was never stamped reads as null, which the
        //    revision status treats as "unknown version" rather than an error.
        var referenceRevision = await ReferenceRevision.CurrentAsync("v6-multicurrency");
        // Returns null when the stamp table cannot be read; StatusOf receives that as-is.
        var stampEntries = SchemaVersionStamp.ReadOverSql(connection);

        return new ScopedSchemaResult(databaseName, requested, diffs, refTables, rawForDb, notInReference, catalog.Strategy)
        {
            ReferenceRevision = referenceRevision.Number,
            Revision = referenceRevision.StatusOf(databaseName, stampEntries)
        };
    }

    /// <summary>
    /// Lazy&lt;Task&gt; loads the reference once per process, even with concurrent callers; a
    /// faulted load stays cached and every later call rethrows it.
    /// </summary>
    private static readonly Lazy<Task<(Dictionary<string, List<TableDefinition>> Tables, Dictionary<string, Dictionary<string, string>> RawTableDf)>> Reference = new(LoadReferenceAsync);

    private static async Task<(Dictionary<string, List<TableDefinition>> Tables, Dictionary<string, Dictionary<string, string>> RawTableDf)> LoadReferenceAsync()
    {
        var loader = new SchemaLoader(NullLogger<SchemaLoader>.Instance);
        var tables = await loader.LoadAsync("v6-multicurrency");          // parsed model — structural view
        var raw    = await loader.LoadRawTableDfAsync("v6-multicurrency");// original text — catalog-comparison view
        // The parsed map is re-keyed case-insensitively so database-name lookups ignore case; the
        // raw map keeps the comparer that LoadRawTableDfAsync gave it.
        return (new Dictionary<string, List<TableDefinition>>(tables, StringComparer.OrdinalIgnoreCase), raw);
    }
}
