using Telvonex.Dalrofen.Dba.Core.Models;

namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>
/// The result of a scoped schema comparison of one database against the reference schema:
/// the differences found, the reference definitions involved, the reference revision and
/// the database's version-stamp status.
/// </summary>
public sealed class ScopedSchemaResult
{
    public ScopedSchemaResult(
        string databaseName,
        IReadOnlyList<string> requestedTables,
        IReadOnlyList<SchemaDiff> diffs,
        IReadOnlyList<TableDefinition> referenceTables,
        IReadOnlyDictionary<string, string> rawReferenceDf,
        IReadOnlyList<string> tablesNotInReference,
        string strategy)
    {
        DatabaseName = databaseName;
        RequestedTables = requestedTables;
        Diffs = diffs;
        ReferenceTables = referenceTables;
        RawReferenceDf = rawReferenceDf;
        TablesNotInReference = tablesNotInReference;
        Strategy = strategy;
    }

    public string DatabaseName { get; }
    public IReadOnlyList<string> RequestedTables { get; }
    public IReadOnlyList<SchemaDiff> Diffs { get; }
    /// <summary>The reference's parsed tables for the requested tables it contains — the desired-state model the fix is generated from.</summary>
    public IReadOnlyList<TableDefinition> ReferenceTables { get; }
    /// <summary>The reference's original definition text per table.</summary>
    public IReadOnlyDictionary<string, string> RawReferenceDf { get; }
    /// <summary>
    /// Requested tables the reference does not define; any entry here makes IsCompliant false even
    /// with no diffs.
    /// </summary>
    public IReadOnlyList<string> TablesNotInReference { get; }
    /// <summary>
    /// The catalog-reading strategy reported by SqlCatalogReader for this comparison.
    /// </summary>
    public string Strategy { get; }
    /// <summary>The reference's revision number.</summary>
    public int ReferenceRevision { get; init; }
    /// <summary>What this database's version stamp (if any) implies about this comparison — see <see cref="RevisionStatus"/>.</summary>
    public RevisionStatus Revision { get; init; }

    /// <summary>Every <see cref="SchemaDiff"/> that generates an apply step or needs manual attention.</summary>
    public IReadOnlyList<SchemaDiff> BlockingDiffs =>
        Diffs.Where(d => d.GeneratesApply || d.IsManual).ToList();

    /// <summary>True when <see cref="BlockingDiffs"/> is empty and every requested table exists in the reference repo.</summary>
    public bool IsCompliant => BlockingDiffs.Count == 0 && TablesNotInReference.Count == 0;

    /// <summary>
    /// Filters BlockingDiffs by table name, ignoring case.
    /// </summary>
    public IReadOnlyList<SchemaDiff> BlockingDiffsFor(string table)
        => BlockingDiffs.Where(d => d.TableName.Equals(table, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// The <c>.df</c> fix for this database, generated from <see cref="Diffs"/> and the
    /// reference definitions.
    /// </summary>
    public string GenerateApplyDf() =>
        MigrationGenerator.GenerateApplyDf(
            DatabaseName,
            Diffs,
            new Dictionary<string, List<TableDefinition>>(StringComparer.OrdinalIgnoreCase) { [DatabaseName] = ReferenceTables.ToList() },
            new Dictionary<string, string>(RawReferenceDf, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The database name is lower-cased so the file name is the same whatever the caller's casing,
    /// for example "Sales" gives "sales-apply.df".
    /// </summary>
    public static string ApplyDfFileName(string databaseName) => $"{databaseName.ToLowerInvariant()}-apply.df";
}
