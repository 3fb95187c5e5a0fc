using System.Text.Json;
using Microsoft.Extensions.Logging;
using Telvonex.Dalrofen.Dba.Core.Models;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Schema;

/// <summary>
/// Tracks per-database schema migration state in a JSON file
/// (migrations.json) under the work root.
///
/// Each database entry is keyed by short DB name (e.g. "SODB").
///
/// AppliedVersions[dbName] records BOTH sides of every apply:
///
///   GENERATED — what the apply pipeline last produced:
///     GeneratedVersion / GeneratedChecksum / GeneratedAt — recorded via RecordGeneratedAsync
///
///   APPLIED — what the database has:
///     Version / Checksum / AppliedAt — recorded via RecordAsync
///
/// Freshness rules (per database):
///   - No entry or no applied version                 → Untracked
///   - Applied version differs from the given version → Untracked
///   - Either checksum missing, or nothing generated  → ContentUnknown
///   - Applied checksum == given checksum             → Current
///   - Applied checksum differs                       → Changed (repair)
/// </summary>
public class SchemaVersionTracker
{
    private readonly ILogger<SchemaVersionTracker> _logger;
    private readonly DalrofenEnvironment _env;

    /// <summary>Name of the version-marker table.</summary>
    public const string VersionTableName = "SchemaVersion";

    public SchemaVersionTracker(
        ILogger<SchemaVersionTracker> logger,
        DalrofenEnvironment env)
    {
        _logger = logger;
        _env = env;
    }

    /// <summary>
    /// Build the .df text that creates the [SchemaVersion] table.
    /// The definition lives in SchemaVersionStamp.TableDf.
    /// The dbName parameter is retained for source compatibility.
    /// </summary>
    public static string GenerateVersionTableDf(string? dbName = null) =>
        Telvonex.Dalrofen.Dba.Schema.SchemaVersionStamp.TableDf;

    /// <summary>
    /// Check whether a database has any recorded migration entry.
    /// Matches by short DB name (case-sensitive).
    /// </summary>
    public async Task<bool> ExistsAsync(string dbName)
    {
        // A missing state file loads as empty; an unreadable one fails rather than reporting
        // every database as absent.
        MigrationState state = await LoadMigrationStateAsync();
        return state.AppliedVersions.ContainsKey(dbName);
    }

    /// <summary>
    /// Record the GENERATED-side columns: the produced file's version
    /// stamp and checksum.
    /// </summary>
    public async Task RecordGeneratedAsync(string dbName, string version, string checksum = "")
    {
        // Load, change and save are not locked; two concurrent records can each read the same
        // state and the later save drops the other's change.
        MigrationState state = await LoadMigrationStateAsync();

        // Reuses the existing entry so the APPLIED-side fields survive; a new entry starts with
        // empty strings, which CheckFreshnessAsync treats as not applied.
        MigrationEntry entry = state.AppliedVersions.GetValueOrDefault(dbName) ?? new MigrationEntry();
        entry.GeneratedVersion = version;
        entry.GeneratedChecksum = checksum;
        // Stored as text, not DateTime, so the JSON keeps this exact second-resolution UTC form,
        // e.g. "2024-01-31 23:05:09" style with no offset.
        entry.GeneratedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        state.AppliedVersions[dbName] = entry;

        await SaveMigrationStateAsync(state);
    }

    /// <summary>
    /// Record the APPLIED-side columns: the version and checksum the
    /// database now has.
    /// </summary>
    public async Task RecordAsync(string dbName, string version, string checksum = "")
    {
        MigrationState state = await LoadMigrationStateAsync();

        // Reuses the existing entry so the GENERATED-side fields survive this apply record.
        MigrationEntry entry = state.AppliedVersions.GetValueOrDefault(dbName) ?? new MigrationEntry();
        entry.Version = version;          // applied version
        entry.Checksum = checksum;        // applied checksum
        entry.AppliedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        state.AppliedVersions[dbName] = entry;

        await SaveMigrationStateAsync(state);
    }

    /// <summary>
    /// Compute the apply freshness for a DB. See class docstring for the
    /// rules.
    /// </summary>
    public async Task<ApplyFreshness> CheckFreshnessAsync(
        string dbName,
        string version,
        string applyChecksum)
    {
        // Order matters: version is checked before checksums, so a version mismatch reports
        // Untracked even when checksums are missing.
        MigrationEntry? entry = await GetVersionAsync(dbName);

        if (entry is null || string.IsNullOrEmpty(entry.Version))
            return ApplyFreshness.Untracked;

        // Applied version must match the given version.
        if (!string.Equals(entry.Version, version, StringComparison.OrdinalIgnoreCase))
            return ApplyFreshness.Untracked;

        // Empty checksums = unknown for that side.
        if (string.IsNullOrEmpty(entry.Checksum) || string.IsNullOrEmpty(applyChecksum))
            return ApplyFreshness.ContentUnknown;

        // No generated side recorded yet.
        if (string.IsNullOrEmpty(entry.GeneratedVersion))
            return ApplyFreshness.ContentUnknown;

        // Applied checksum matches the current apply file.
        if (string.Equals(applyChecksum, entry.Checksum, StringComparison.OrdinalIgnoreCase))
            return ApplyFreshness.Current;

        // Same version, different checksum: the apply file drifted.
        return ApplyFreshness.Changed;
    }

    /// <summary>
    /// Get the migration entry for a database (by short name).
    /// </summary>
    public async Task<MigrationEntry?> GetVersionAsync(string dbName)
    {
        // Lookup uses the dictionary's default ordinal comparer, so "sodb" and "SODB" are separate
        // entries, while versions and checksums compare case-insensitively.
        MigrationState state = await LoadMigrationStateAsync();
        return state.AppliedVersions.GetValueOrDefault(dbName);
    }

    /// <summary>
    /// Get all tracked migration versions.
    /// </summary>
    public async Task<MigrationState> GetAllAsync()
    {
        return await LoadMigrationStateAsync();
    }

    /// <summary>
    /// The file sits directly under WorkRoot; every call rereads it, so there is no in-memory cache
    /// to invalidate.
    /// </summary>
    private string MigrationFilePath => Path.Combine(_env.WorkRoot, "migrations.json");

    private async Task<MigrationState> LoadMigrationStateAsync()
    {
        string path = MigrationFilePath;
        if (!File.Exists(path))
            return new MigrationState();

        try
        {
            string json = await File.ReadAllTextAsync(path);
            // A file holding the JSON literal null deserializes to null and is treated as empty
            // state.
            return JsonSerializer.Deserialize<MigrationState>(json) ?? new MigrationState();
        }
        catch (Exception ex)
        {
            // A read or parse error is raised so no Record call overwrites the file with only
            // that one database.
            _logger.LogError(ex, "Failed to load migration state from {Path}", path);
            throw;
        }
    }

    private async Task SaveMigrationStateAsync(MigrationState state)
    {
        string path = MigrationFilePath;
        string? dir = Path.GetDirectoryName(path);
        // A relative WorkRoot can give an empty directory name, which is skipped so
        // CreateDirectory is never called with it.
        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        string json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
        // Writes the whole file in place; an interrupted write leaves a partial file that fails
        // to load.
        await File.WriteAllTextAsync(path, json);
    }
}

/// <summary>
/// Tracks schema migration versions per database.
/// </summary>
public class MigrationState
{
    public Dictionary<string, MigrationEntry> AppliedVersions { get; set; } = new();
}

/// <summary>
/// A single migration entry: records the GENERATED side of each apply
/// (Generated* fields) and the APPLIED side (Version / Checksum / AppliedAt).
/// </summary>
public class MigrationEntry
{
    /// <summary>
    /// True when a generation happened and its checksum differs from the
    /// applied checksum.
    /// </summary>
    public bool IsPending => !string.IsNullOrEmpty(GeneratedVersion)
                          && !string.Equals(GeneratedChecksum, Checksum, StringComparison.OrdinalIgnoreCase);

    // ------------------------------------------------------------------ //
    // Applied side — set by RecordAsync                                  //
    // ------------------------------------------------------------------ //

    /// <summary>The version string that has been applied (e.g. "1.0.0.75").</summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>When the apply was recorded, as UTC timestamp.</summary>
    public string AppliedAt { get; set; } = string.Empty;

    /// <summary>
    /// Checksum of the apply .df that has been applied.
    /// </summary>
    public string Checksum { get; set; } = string.Empty;

    // ------------------------------------------------------------------ //
    // Generated side — set by RecordGeneratedAsync                        //
    // ------------------------------------------------------------------ //

    /// <summary>The version the .df was generated for (e.g. "1.0.0.75").</summary>
    public string GeneratedVersion { get; set; } = string.Empty;

    /// <summary>When the .df was last generated, UTC.</summary>
    public string GeneratedAt { get; set; } = string.Empty;

    /// <summary>Checksum of the generated .df.</summary>
    public string GeneratedChecksum { get; set; } = string.Empty;
}
