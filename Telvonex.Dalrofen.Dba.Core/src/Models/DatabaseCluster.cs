namespace Telvonex.Dalrofen.Dba.Core.Models;

/// <summary>
/// The set of databases that make up a Dalrofen application client
/// (dalrofen, inc, exd, rec, hrs, arc).
/// </summary>
public class DatabaseCluster
{
    /// <summary>
    /// Keys ignore case, so "Dalrofen" and "dalrofen" are the same database and the named accessors
    /// find either.
    /// </summary>
    public Dictionary<string, DatabaseInstance> Databases { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Configuration problems found while loading.</summary>
    public List<string> ConfigIssues { get; set; } = new();

    public string Host { get; set; } = "localhost";

    /// <summary>
    /// These return null when the database is not loaded rather than throwing.
    /// </summary>
    public DatabaseInstance? Dalrofen => Databases.GetValueOrDefault("dalrofen");
    public DatabaseInstance? Inc => Databases.GetValueOrDefault("inc");
    public DatabaseInstance? Exd => Databases.GetValueOrDefault("exd");
    public DatabaseInstance? Rec => Databases.GetValueOrDefault("rec");
    public DatabaseInstance? Hrs => Databases.GetValueOrDefault("hrs");
    public DatabaseInstance? Arc => Databases.GetValueOrDefault("arc");

    /// <summary>
    /// The known database names in listing order; the start order is <see cref="StartupOrder"/>.
    /// </summary>
    public static readonly IReadOnlyList<string> CanonicalNames = new[]
    {
        "dalrofen", "inc", "exd", "rec", "hrs", "arc",
    };

    /// <summary>Resolve a database path, falling back to a path under the given data directory.</summary>
    public string DbPathFor(string name, string fallbackDataPath)
    {
        var db = Databases.GetValueOrDefault(name);
        // A missing or blank DbPath falls back to fallbackDataPath joined with the name, e.g.
        // "/data" and "inc" give "/data/inc".
        return db != null && !string.IsNullOrWhiteSpace(db.DbPath) ? db.DbPath : Path.Combine(fallbackDataPath, name);
    }

    /// <summary>
    /// GetDirectoryName returns null for a root path; the fallback directory is used then.
    /// </summary>
    public string DataDirFor(string name, string fallbackDataPath) =>
        Path.GetDirectoryName(DbPathFor(name, fallbackDataPath)) ?? fallbackDataPath;

    /// <summary>Every distinct directory the loaded databases live in.</summary>
    public IEnumerable<string> DataDirectories(string fallbackDataPath) =>
        Databases.Keys.Select(n => DataDirFor(n, fallbackDataPath)).Where(d => !string.IsNullOrWhiteSpace(d)).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Database start order: by <c>Order</c>, ties broken by canonical rank, then by name.
    /// </summary>
    public IEnumerable<DatabaseInstance> StartupOrder() =>
        Databases.Values
            .OrderBy(db => db.Order)
            .ThenBy(db => CanonicalRank(db.Name))
            .ThenBy(db => db.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Lower-casing here matches the case-insensitive keys; names outside the known six rank last
    /// and are then sorted by name.
    /// </summary>
    private static int CanonicalRank(string name) => name.ToLowerInvariant() switch
    {
        "dalrofen" => 0,
        "inc" => 1,
        "exd" => 2,
        "rec" => 3,
        "hrs" => 4,
        "arc" => 5,
        _ => int.MaxValue,
    };
}
