using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core;
using Microsoft.Extensions.Logging;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Security;

/// <summary>
/// Stores runbook login credentials encrypted at rest using Windows DPAPI (LocalMachine scope, so scheduled runs under another account can read it), with
/// an additional app-scoped entropy blob. The file format is a JSON map of per-site records
/// (sites[siteId] = {user,password}), serialized and DPAPI-encrypted as a whole.
/// </summary>
public sealed class DpapiSecretStore : IProtectedSecretStore
{
    /// <summary>
    /// Changing these entropy bytes makes every existing store undecryptable, because Unprotect
    /// needs the same entropy used by Protect.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Telvonex.Dalrofen.Dba::credentials::v1");
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly ILogger<DpapiSecretStore> _logger;
    private readonly string _path;
    private readonly string? _legacyPath;

    /// <param name="storePath">Optional explicit store path (used by tests); defaults to the state-dir-aware resolver.</param>
    public DpapiSecretStore(ILogger<DpapiSecretStore> logger, string? storePath = null) {
        _logger = logger;
        if (storePath != null) {
            _path = storePath;
            _legacyPath = null;
        } else {
            _path = SiteStatePaths.CredentialsPath();
            // A clean (empty) new state dir may be shadowed by a credentials store left at the
            // legacy location; resolve reads either and Set() migrates forward.
            var legacy = SiteStatePaths.LegacyCredentialsPath();
            // When both resolvers give the same file there is nothing to migrate, so the legacy
            // path is dropped.
            _legacyPath = SiteStatePaths.SamePath(_path, legacy) ? null : legacy;
        }
    }

    public bool IsSupported => OperatingSystem.IsWindows();
    public string StorePath => _path;

    public string? GetUser(string siteId) {
        var map = Load();
        // An entry saved with an empty user or password reads back as null, the same as a missing
        // site.
        return map.TryGetValue(Key(siteId), out var e) ? NullIfEmpty(e.User) : null;
    }

    public string? GetPassword(string siteId) {
        var map = Load();
        return map.TryGetValue(Key(siteId), out var e) ? NullIfEmpty(e.Password) : null;
    }

    /// <summary>
    /// Each access decrypts the file again; the array is a snapshot of the keys at that moment.
    /// </summary>
    public IReadOnlyCollection<string> Sites => Load().Keys.ToArray();

    public void Set(string siteId, string user, string password) {
        if (!IsSupported) throw new PlatformNotSupportedException("Encrypted credential storage requires Windows (DPAPI).");
        EnsureMigrated(); // a fresh per-site Set() must not orphan a populated legacy store
        var map = Load(forWrite: true);
        // Null arguments are stored as empty strings, so Entry fields are never null on disk.
        map[Key(siteId)] = new Entry { User = user ?? "", Password = password ?? "" };
        Save(map);
    }

    public bool Clear(string siteId) {
        EnsureMigrated(); // likewise, Clear() must not no-op against an unread legacy store
        var map = Load();
        // A missing key returns false without rewriting the file.
        if (!map.Remove(Key(siteId))) return false;
        Save(map);
        return true;
    }

    /// <summary>
    /// One-time read+rewrite migration from a legacy store into the state-dir
    /// location. The legacy file is copied verbatim (same DPAPI blob + entropy — records are
    /// byte-for-byte compatible) and then left in place as a backstop. Encrypt always targets
    /// <see cref="StorePath"/> on subsequent saves. An unreadable legacy blob logs a warning and
    /// is skipped; it is never deleted.
    /// </summary>
    private void EnsureMigrated() {
        // Migration happens only when the new file is absent and the legacy one exists, so an
        // existing new store is never overwritten.
        if (_legacyPath is null || !IsSupported) return;      // Windows only
        if (File.Exists(_path) || !File.Exists(_legacyPath)) return;
        try {
            var cipher = File.ReadAllBytes(_legacyPath);
            // The result is discarded; decryption only proves the blob is readable by this user
            // before it is copied.
            Decrypt(cipher);                                  // validate before committing the copy
            EnsureStateDirectory();
            File.WriteAllBytes(_path, cipher);
            _logger.LogInformation("Migrated encrypted credential store from {Legacy} to {Path}", _legacyPath, _path);
        } catch (Exception ex) {
            // Failure leaves the legacy file untouched; the following Load still reads it through
            // FirstExisting while the new path is absent.
            _logger.LogWarning(ex, "Legacy credential store at {Legacy} could not be migrated; starting fresh at {Path}", _legacyPath, _path);
        }
    }

    /// <summary>
    /// Blank ids share the "default" record, and ids are trimmed and lower-cased, so " SiteA" and
    /// "sitea" map to one entry.
    /// </summary>
    private static string Key(string siteId) =>
        string.IsNullOrWhiteSpace(siteId) ? "default" : siteId.Trim().ToLowerInvariant();

    private static string? NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

    /// <param name="forWrite">For Set: only the store at <see cref="StorePath"/> is read (a legacy one that
    /// could not be migrated is left behind), and one that cannot be read throws instead of reading
    /// as empty, so the save never overwrites it.</param>
    private Dictionary<string, Entry> Load(bool forWrite = false) {
        var map = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        if (!IsSupported) return map;
        // The new path is preferred; the legacy file is read only while the new one is absent.
        var readFrom = forWrite ? (File.Exists(_path) ? _path : null)
            : SiteStatePaths.FirstExisting(_path, _legacyPath); // covers a not-yet-run migration
        if (readFrom is null) return map;
        try {
            var cipher = File.ReadAllBytes(readFrom);
            var json = Decrypt(cipher);
            var loaded = JsonSerializer.Deserialize<Dictionary<string, Entry>>(json, JsonOptions);
            // The deserialized map is rebuilt with a case-insensitive comparer, which JSON
            // deserialization does not keep.
            return loaded != null ? new Dictionary<string, Entry>(loaded, StringComparer.OrdinalIgnoreCase) : map;
        } catch (Exception ex) when (!forWrite) {
            _logger.LogWarning(ex, "Could not read encrypted credential store at {Path}; treating as empty", readFrom);
            return map;
        }
    }

    private void Save(Dictionary<string, Entry> map) {
        EnsureStateDirectory();
        var json = JsonSerializer.Serialize(map, JsonOptions);
        // The whole map is re-encrypted and the file replaced in one write; Save always targets
        // the new path, never the legacy one.
        File.WriteAllBytes(_path, Encrypt(json));
    }

    /// <summary>Ensures the state dir exists and is restricted. Fail-soft: the file is
    /// DPAPI-encrypted regardless, so the dir ACL is defense in depth, not the secrecy
    /// mechanism.</summary>
    private void EnsureStateDirectory() {
        var dir = Path.GetDirectoryName(_path);
        if (string.IsNullOrWhiteSpace(dir)) return;
        // The warning is limited to Windows, where a failed restriction is meaningful.
        if (!SiteStateAcl.EnsureHardenedDirectory(dir) && OperatingSystem.IsWindows()) {
            _logger.LogWarning("Could not restrict {Dir} to Administrators/SYSTEM — the encrypted credential store may be readable (and therefore decryptable) by other accounts on this host.", dir);
        }
    }

    [SupportedOSPlatform("windows")]
    private static byte[] Encrypt(string json) =>
        ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.LocalMachine);

    [SupportedOSPlatform("windows")]
    private static string Decrypt(byte[] cipher) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.LocalMachine));

    private sealed class Entry
    {
        public string User { get; set; } = "";
        public string Password { get; set; } = "";
    }
}
