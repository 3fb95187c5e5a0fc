using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>
/// Refreshes a local checkout's <c>manifest.json</c> from the
/// <c>databases</c> tree it describes.
///
/// The manifest is not authored. It is what the deterministic
/// <c>IntrospectionScriptGenerator</c> reports for the tree, committed
/// next to it. A hand-maintained copy drifts behind the schema exactly the
/// way the hand-maintained SQL catalog drifted behind the DDL, which is the
/// failure <c>SchemaLoader.ManifestCountMismatch</c> exists to catch.
///
/// <para>
/// <b>Why the revision bumps here and nowhere else is allowed to.</b>
/// Baselines and compatibility pins record the
/// <c>telvonex.dalrofen.schema.reference</c> version they were taken against.
/// Updating a DB ships its destructive comparison script in that package,
/// so the version decides whether a consumer is looking at the definition
/// it actually reviewed. A reference whose contents changed under an
/// unchanged version would pass every compatibility check and be the wrong
/// definition. The revision is how "the contents are not what the version
/// implies" is stated for a third party.
/// </para>
/// </summary>
public static class SchemaManifestWriter
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// The manifest a committed copy should contain, derived from disk, and
    /// whether that is different from what is committed.
    ///
    /// The revision bumps only when a database's <c>sha256</c> moved or a
    /// database was added or removed. A pure UTF-8 re-encode of an
    /// unchanged body leaves the manifest byte-identical.
    /// </summary>
    public static async Task<Result> ComputeAsync(string versionDirectory, DateTime today)
    {
        var path = Path.Combine(versionDirectory, "manifest.json");
        // A manifest that deserializes to null is treated as empty, which keeps its Version blank
        // so the directory name is used below.
        SchemaManifest existing = File.Exists(path)
            ? JsonSerializer.Deserialize<SchemaManifest>(await File.ReadAllTextAsync(path), Json)
                ?? new SchemaManifest()
            : new SchemaManifest { Version = Path.GetFileName(versionDirectory) };

        // Both dictionaries below sort keys ordinally ignoring case and lowercase them, so
        // serialized manifests list databases in a stable order regardless of on-disk casing. Two
        // keys differing only by case would collide and make ToDictionary throw.
        var raw = await SchemaLoader.LoadRawTableDfFromDiskAsync(versionDirectory);
        var databases = raw
            .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(kv => kv.Key.ToLowerInvariant(), kv => kv.Value.Count, StringComparer.OrdinalIgnoreCase);
        var hashes = raw
            .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(kv => kv.Key.ToLowerInvariant(), kv => ReferenceRevision.Hash(kv.Value),
                StringComparer.OrdinalIgnoreCase);

        // Only a hash difference bumps the revision; a count or total mismatch alone refreshes the
        // date but keeps the revision. An added or removed database changes the hash dictionary
        // too, so it counts as content.
        bool contentChanged = !SameEntries(existing.DatabaseHashes, hashes);
        bool shapeChanged = !SameEntries(existing.Databases, databases)
            || existing.TotalTables != databases.Values.Sum();
        bool changed = contentChanged || shapeChanged;

        var next = new SchemaManifest
        {
            Version = string.IsNullOrEmpty(existing.Version) ? Path.GetFileName(versionDirectory) : existing.Version,
            Description = existing.Description,
            Databases = databases,
            TotalTables = databases.Values.Sum(),
            UpdatedAt = changed ? DateTime.SpecifyKind(today.Date, DateTimeKind.Unspecified) : existing.UpdatedAt,
            Revision = contentChanged ? existing.Revision + 1 : existing.Revision,
            DatabaseHashes = hashes,
        };
        // The revision read from disk is returned so callers can report old and new side by side;
        // on a fresh directory it is zero.
        return new Result(next, changed, existing.Revision);
    }

    /// <summary>Writes the recomputed manifest when it changed. Idempotent.</summary>
    public static async Task<Result> RefreshAsync(string versionDirectory, DateTime today)
    {
        var result = await ComputeAsync(versionDirectory, today);
        // Nothing is written when unchanged, which is what makes repeated runs idempotent. The
        // trailing newline is part of the committed file format.
        if (result.Changed)
            await File.WriteAllTextAsync(Path.Combine(versionDirectory, "manifest.json"),
                Serialize(result.Manifest) + "\n");
        return result;
    }

    public static string Serialize(SchemaManifest manifest) =>
        JsonSerializer.Serialize(manifest, Json);

    /// <summary>
    /// Hash values compare case-insensitively, so the same digest written in upper or lower case
    /// hex is not treated as a content change.
    /// </summary>
    private static bool SameEntries(IReadOnlyDictionary<string, string> a, IReadOnlyDictionary<string, string> b) =>
        a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && string.Equals(kv.Value, v, StringComparison.OrdinalIgnoreCase));

    private static bool SameEntries(IReadOnlyDictionary<string, int> a, IReadOnlyDictionary<string, int> b) =>
        a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && kv.Value == v);

    public sealed record Result(SchemaManifest Manifest, bool Changed, int PreviousRevision);
}
