using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Schema;

/// <summary>
/// Pure helpers behind the "refresh a single database" migration flow.
/// Kept separate from <see cref="SchemaMigrationEngine"/> so the per-database
/// scoping rules are unit-testable without a SQL Server connection.
/// </summary>
public static class MigrationRefreshScope
{
    /// <summary>
    /// Selected databases that are NOT present in the live DBSecurity snapshot.
    /// An empty result means every selected database is tracked in DBSecurity.
    /// Comparison is ordinal-case-insensitive.
    /// </summary>
    public static IReadOnlyList<string> MissingSelectedDatabases(
        IEnumerable<string> selectedDatabases,
        IEnumerable<string> liveDatabases)
    {
        var available = new HashSet<string>(liveDatabases, System.StringComparer.OrdinalIgnoreCase);

        // Duplicates that differ only in case are reported once, keeping the first spelling given.
        return selectedDatabases
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .Where(db => !available.Contains(db))
            .ToList();
    }

    /// <summary>
    /// Restricts a live schema snapshot (dbName → columns) to the selected databases.
    /// An empty selection means "everything" and the input is returned unchanged.
    /// </summary>
    public static Dictionary<string, List<T>> RestrictToDatabases<T>(
        Dictionary<string, List<T>> schemas,
        IReadOnlyCollection<string> selectedDatabases)
    {
        // A null selection is treated the same as an empty one, and the caller gets back the same
        // dictionary instance, not a copy.
        if (selectedDatabases == null || selectedDatabases.Count == 0)
            return schemas;

        return schemas
            .Where(kv => selectedDatabases.Contains(kv.Key, System.StringComparer.OrdinalIgnoreCase))
            .ToDictionary(kv => kv.Key, kv => kv.Value, System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deletes the generated apply.df for each selected database — and nothing else.
    ///
    /// The <c>pending/</c> staging folder is not touched.
    ///
    /// Only <paramref name="selectedDatabases"/> is considered, never a glob over the
    /// directory, so this can only ever remove apply files for the databases the caller
    /// explicitly asked to refresh. Each candidate path is bound-checked against the
    /// migrations root to defend against names such as <c>../../x</c>.
    /// </summary>
    public static void DeleteSelectedApplyFiles(
        string migrationsRoot,
        IEnumerable<string> selectedDatabases)
    {
        // The trailing separator makes the prefix check match whole folder names only, so a
        // sibling such as "migrations2" cannot pass; trimming first avoids a doubled separator
        // when the root already ends in one.
        string fullRoot = System.IO.Path.GetFullPath(migrationsRoot)
            .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
            + System.IO.Path.DirectorySeparatorChar;

        foreach (string db in selectedDatabases.Distinct(System.StringComparer.OrdinalIgnoreCase))
        {
            // GetFullPath collapses ".." segments before the bound check, so a name like "../../x"
            // is tested by where it really lands. A rooted name replaces the root in Combine and
            // is then refused below.
            string applyPath = System.IO.Path.GetFullPath(
                System.IO.Path.Combine(fullRoot, db, "apply.df"));

            // Any name that escapes the root throws and stops the loop, so files for databases
            // later in the list are left in place.
            if (!applyPath.StartsWith(fullRoot, System.StringComparison.OrdinalIgnoreCase))
                throw new System.InvalidOperationException(
                    "Database name resolves outside the migrations directory: " + db);

            // A database with no generated apply file is skipped rather than treated as an error.
            if (File.Exists(applyPath))
                File.Delete(applyPath);
        }
    }
}
