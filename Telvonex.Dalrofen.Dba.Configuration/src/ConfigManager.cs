/*
 * Loads the master configuration from a JSON base file, merges an optional workstation-local
 * overlay over it, and turns the result into runtime models: the database cluster with broker
 * sizing, site profiles, retention policies and a list of validation issues. LoadAsync replaces
 * the shared Config property, and the Build, Merge, Apply and Validate methods read or change that
 * same instance, so before a load they see the initial empty config. First-run support builds an
 * offer from discovered values, writes only the accepted differences into the overlay through a
 * key-by-key JSON merge, and copies the sizing back into Config.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;

namespace Telvonex.Dalrofen.Dba.Configuration;

public class ConfigManager
{
    private readonly ILogger<ConfigManager> _logger;
    public string? LoadedFrom { get; private set; }
    public string? DefaultConfigPath { get; set; }
    /// <summary>
    /// LoadAsync sets this to the overlay path it read, or leaves it null; BuildFirstRunOffer
    /// offers sizing only while it is null.
    /// </summary>
    public string? OverlayInUse { get; private set; }

    /// <summary>
    /// All other members read and change this one instance. Each LoadAsync call replaces it, with
    /// defaults when the file is missing or cannot be parsed.
    /// </summary>
    public DalrofenMasterConfig Config { get; private set; } = new();

    public ConfigManager(ILogger<ConfigManager> logger)
    {
        _logger = logger;
    }

    public async Task<DalrofenMasterConfig> LoadAsync(string? configPath = null, string? programDataRoot = null)
    {
        // Path precedence is the argument, then DefaultConfigPath, then the first existing
        // candidate from ResolveDefaultConfigPath.
        configPath ??= DefaultConfigPath ?? ResolveDefaultConfigPath();
        LoadedFrom = configPath;
        // Cleared first so that a load falling back to defaults does not report an overlay from an
        // earlier load.
        OverlayInUse = null;

        // With no base file the overlay is never looked at, so overlay values only ever apply on
        // top of an existing base file.
        if (!File.Exists(configPath))
        {
            _logger.LogInformation("Config file not found at {Path}, using defaults", configPath);
            Config = CreateDefaultConfig();
            return Config;
        }

        try
        {
            // A read or parse failure here or in the overlay, and any deserialization failure,
            // lands in the catch below and leaves Config at the defaults. A JSON null or
            // non-object root becomes an empty object.
            var json = await File.ReadAllTextAsync(configPath);

            // Base config file
            var root = JsonNode.Parse(json) as JsonObject ?? new JsonObject();

            // Local overlay: merged over the base config, wins on every key it sets.
            var localPath = ResolveLocalOverlayPath(configPath, programDataRoot);
            if (localPath != null)
            {
                // OverlayInUse is recorded before the overlay is read, so it still names the
                // overlay if reading or parsing it throws and defaults are used. An overlay whose
                // root is not an object is skipped without a log entry.
                OverlayInUse = localPath;
                var localJson = await File.ReadAllTextAsync(localPath);
                if (JsonNode.Parse(localJson) is JsonObject localRoot)
                {
                    MergeJson(root, localRoot);
                    _logger.LogInformation("Applied local config overlay from {Path}", localPath);
                }
            }

            // Deserialization binds the camelCase names set in JsonOptions. An empty object
            // produces a config with the type's own initial values; CreateDefaultConfig is used
            // only if the result is null.
            Config = JsonSerializer.Deserialize<DalrofenMasterConfig>(root, JsonOptions) ?? CreateDefaultConfig();

            _logger.LogInformation("Loaded config from {Path}", configPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse config at {Path}, using defaults", configPath);
            Config = CreateDefaultConfig();
        }

        return Config;
    }

    /// <summary>
    /// Resolves the local site overlay: the workstation-local site file (also written by
    /// first-run setup), falling back to appsettings.local.json beside the base config file.
    /// Returns null when neither exists, and never returns the base config file itself.
    /// </summary>
    public static string? ResolveLocalOverlayPath(string configPath, string? programDataRoot = null)
    {
        // The shared workstation file wins outright, and the file beside the base config is
        // checked only when the shared one is absent.
        var sharedOverlay = SiteStatePaths.LocalOverlayPath(programDataRoot);
        if (File.Exists(sharedOverlay)) return sharedOverlay;

        var beside = Path.Combine(Path.GetDirectoryName(configPath) ?? ".", "appsettings.local.json");
        if (!SiteStatePaths.SamePath(sharedOverlay, beside) && File.Exists(beside)) return beside;

        return null;
    }

    /// <summary>
    /// Merges a partial JSON overlay into the durable workstation-local site file,
    /// preserving any previously saved overrides not present in the new overlay.
    /// </summary>
    public async Task SaveLocalOverlayAsync(JsonObject overlay, string? programDataRoot = null)
    {
        // The directory is created only when the path has a directory part; a bare file name is
        // written relative to the current directory.
        var path = SiteStatePaths.LocalOverlayPath(programDataRoot);
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        JsonObject root = new();
        // If the existing file cannot be read or parsed, or its root is not an object, it is
        // replaced by the new overlay alone, and its earlier overrides are lost.
        if (File.Exists(path))
        {
            try
            {
                if (JsonNode.Parse(await File.ReadAllTextAsync(path)) is JsonObject existing)
                    root = existing;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Existing overlay at {Path} could not be parsed; it will be replaced", path);
            }
        }

        // Keys from the new overlay win. Nested objects are merged rather than replaced, so
        // sibling keys that were saved earlier survive.
        MergeJson(root, overlay);

        // Keys are written exactly as given, because the naming policy does not rename JsonObject
        // keys. That is why SaveFirstRunAsync spells them in camelCase itself.
        await File.WriteAllTextAsync(path, root.ToJsonString(JsonOptions));
        _logger.LogInformation("Saved local config overlay to {Path}", path);
    }

    /// <summary>
    /// Merges the overlay into the target recursively. When both sides hold an object under a key,
    /// the merge descends; otherwise the overlay value replaces the target's, including arrays and
    /// explicit nulls. For example, target {"cluster":{"host":"a","users":30}} with overlay
    /// {"cluster":{"host":"b"}} becomes {"cluster":{"host":"b","users":30}}.
    /// </summary>
    private static void MergeJson(JsonObject target, JsonObject overlay)
    {
        // Values are deep-cloned before assignment because a JsonNode can have only one parent.
        // Attaching the overlay's own node would throw while it still belongs to the overlay.
        foreach (var (key, node) in overlay)
        {
            if (node is JsonObject childOverlay && target[key] is JsonObject childTarget)
                MergeJson(childTarget, childOverlay);
            else
                target[key] = node?.DeepClone();
        }
    }

    /// <summary>
    /// Writes the whole in-memory Config to the base file, never to the overlay. After a load that
    /// merged an overlay, the overlay's values are therefore written into the base file as well.
    /// Null properties are omitted.
    /// </summary>
    public async Task SaveAsync(string? configPath = null)
    {
        configPath ??= DefaultConfigPath ?? ResolveDefaultConfigPath();
        var dir = Path.GetDirectoryName(configPath);
        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        var json = JsonSerializer.Serialize(Config, JsonOptions);
        await File.WriteAllTextAsync(configPath, json);
        _logger.LogInformation("Saved config to {Path}", configPath);
    }

    /// <summary>
    /// Merges a freshly auto-discovered environment into configuration.
    /// Explicitly configured values always win over discovered ones.
    /// </summary>
    public void MergeDiscovered(DalrofenEnvironment discovered)
    {
        // Only null fields are filled. An empty string counts as configured and blocks the
        // discovered value, unlike Pick, which treats blank values as unset.
        Config.Environment ??= new DalrofenEnvironmentConfig();
        Config.Environment.DlcPath ??= discovered.DlcPath;
        Config.Environment.DalrofenRoot ??= discovered.DalrofenRoot;
        Config.Environment.DbDataPath ??= discovered.DbDataPath;
        Config.Environment.BackupPath ??= discovered.BackupPath;
    }

    /// <summary>
    /// First-run bootstrap: PERSISTS auto-discovered values to the local override file.
    /// Discovery then no longer has to re-run on every start, and the user gets a file they
    /// can see and hand-edit. Returns the overlay path when something was saved; null when
    /// there is nothing to offer. The host decides when to call this.
    /// </summary>
    public async Task<string?> SaveDiscoveredEnvironmentAsync(DalrofenEnvironment discovered, DalrofenEnvironmentConfig? configured, string? programDataRoot = null)
    {
        var offer = BuildFirstRunOffer(discovered, configured);
        return offer is null ? null : await SaveFirstRunAsync(offer, programDataRoot);
    }

    /// <summary>
    /// Builds the first-run offer: discovered values the file does not already configure,
    /// plus host and secondary-broker sizing worth recording. Null when there is nothing
    /// new to record.
    /// </summary>
    public FirstRunOffer? BuildFirstRunOffer(DalrofenEnvironment discovered, DalrofenEnvironmentConfig? configured)
    {
        // Sizing is offered only when no overlay is in use and the cluster sizing is still
        // at the code defaults.
        bool offerSizing = OverlayInUse == null
            && (Config.Cluster?.SecondaryBroker ?? true)
            && (Config.Cluster?.SecondaryMpb ?? 5) == 5
            && (Config.Cluster?.SecondaryReserve ?? 5) == 5;

        // Paths are compared against the configured argument, while host and sizing are compared
        // against Config. For example, with nothing configured and discovery finding only a root
        // path, the offer carries that path, a host when the cluster host is blank, and the three
        // new-site sizing values when offerSizing held.
        var offer = new FirstRunOffer(
            DlcPath: Pick(configured?.DlcPath, discovered.DlcPath),
            DalrofenRoot: Pick(configured?.DalrofenRoot, discovered.DalrofenRoot),
            DbDataPath: Pick(configured?.DbDataPath, discovered.DbDataPath),
            BackupPath: Pick(configured?.BackupPath, discovered.BackupPath),
            // Seed the host from what the machine auto-selected so the file is complete and
            // editable.
            Host: string.IsNullOrWhiteSpace(Config.Cluster?.Host) ? MachineInfo.BestAddress : null,
            SecondaryMpb: offerSizing ? ServerCalculator.NewSiteSecondaryMpb : null,
            SecondaryReserve: offerSizing ? ServerCalculator.NewSiteSecondaryReserve : null,
            SecondaryMa: offerSizing ? ServerCalculator.NewSiteSecondaryMa : null);
        return offer.IsEmpty ? null : offer;
    }

    /// <summary>
    /// Saves a first-run offer (as accepted by the operator) to the durable site file.
    /// </summary>
    public async Task<string?> SaveFirstRunAsync(FirstRunOffer offer, string? programDataRoot = null)
    {
        // Nested form ("environment" / "cluster" blocks) matches appsettings.json exactly:
        // only differences from the base config are written, everything else stays inherited.
        JsonObject environment = new();
        // Keys are camelCase because LoadAsync reads the overlay through the camelCase policy in
        // JsonOptions; any other spelling would not bind on the next load. Blank values are left
        // out so that the base value stays inherited.
        if (!string.IsNullOrWhiteSpace(offer.DlcPath)) environment["dlcPath"] = offer.DlcPath;
        if (!string.IsNullOrWhiteSpace(offer.DalrofenRoot)) environment["dalrofenRoot"] = offer.DalrofenRoot;
        if (!string.IsNullOrWhiteSpace(offer.DbDataPath)) environment["dbDataPath"] = offer.DbDataPath;
        if (!string.IsNullOrWhiteSpace(offer.BackupPath)) environment["backupPath"] = offer.BackupPath;

        JsonObject cluster = new();
        if (!string.IsNullOrWhiteSpace(offer.Host)) cluster["host"] = offer.Host;
        // Sizing only when something else is being written as well.
        if ((cluster.Count > 0 || environment.Count > 0)
            && (offer.SecondaryMpb.HasValue || offer.SecondaryReserve.HasValue || offer.SecondaryMa.HasValue))
        {
            // For example, an offer holding only sizing values leaves both blocks empty. Nothing
            // is then written, and the method returns null without touching Config.
            if (offer.SecondaryMpb.HasValue) cluster["secondaryMpb"] = offer.SecondaryMpb.Value;
            if (offer.SecondaryReserve.HasValue) cluster["secondaryReserve"] = offer.SecondaryReserve.Value;
            if (offer.SecondaryMa.HasValue) cluster["secondaryMa"] = offer.SecondaryMa.Value;
        }

        JsonObject overlay = new();
        if (environment.Count > 0) overlay["environment"] = environment;
        if (cluster.Count > 0) overlay["cluster"] = cluster;
        // Returning here skips both the file write and the in-memory update.
        if (overlay.Count == 0) return null;

        await SaveLocalOverlayAsync(overlay, programDataRoot);

        // Keep the in-memory config consistent with what was just saved.
        if (overlay["cluster"] != null && (offer.SecondaryMpb.HasValue || offer.SecondaryReserve.HasValue || offer.SecondaryMa.HasValue))
        {
            // Only sizing is copied into Config; paths and host go only to the file. Sizing is
            // written only alongside a non-empty cluster block, so the check above is true exactly
            // when sizing values were saved.
            Config.Cluster ??= new DatabaseClusterConfig();
            if (offer.SecondaryMpb.HasValue) Config.Cluster.SecondaryMpb = offer.SecondaryMpb.Value;
            if (offer.SecondaryReserve.HasValue) Config.Cluster.SecondaryReserve = offer.SecondaryReserve.Value;
            if (offer.SecondaryMa.HasValue) Config.Cluster.SecondaryMa = offer.SecondaryMa.Value;
        }

        // Returns the shared overlay path even when LoadAsync read the file beside the base
        // config, because saving always targets the shared file.
        return SiteStatePaths.LocalOverlayPath(programDataRoot);
    }

    /// <summary>
    /// Applies a saved developer profile to the in-memory configuration.
    /// </summary>
    public void ApplyProfile(DevProfile? p)
    {
        // A null profile leaves Config untouched. Otherwise, missing cluster and environment
        // sections are created first so that the assignments below cannot hit null.
        if (p == null) return;

        Config.Cluster ??= new DatabaseClusterConfig();
        Config.Environment ??= new DalrofenEnvironmentConfig();

        // A user count of zero or less keeps the configured count, while SecondaryBroker is always
        // overwritten with the profile's value.
        if (p.UserCount > 0) Config.Cluster.Users = p.UserCount;
        Config.Cluster.SecondaryBroker = p.SecondaryBroker;

        if (!string.IsNullOrWhiteSpace(p.Host)) Config.Cluster.Host = p.Host;

        if (!string.IsNullOrWhiteSpace(p.DbDataPath)) Config.Environment.DbDataPath = p.DbDataPath;

        if (!string.IsNullOrWhiteSpace(p.DbUser) || !string.IsNullOrWhiteSpace(p.DbPassword))
        {
            // Credentials go to the site whose id matches DefaultSite ignoring case, else to the
            // first site, else to a new site that uses DefaultSite as its id.
            var site = Config.Sites.FirstOrDefault(s => string.Equals(s.Id, Config.DefaultSite, StringComparison.OrdinalIgnoreCase))
                       ?? Config.Sites.FirstOrDefault();
            if (site == null)
            {
                site = new SiteProfileConfig { Id = Config.DefaultSite };
                Config.Sites.Add(site);
            }
            if (!string.IsNullOrWhiteSpace(p.DbUser)) site.DbUser = p.DbUser;
            if (!string.IsNullOrWhiteSpace(p.DbPassword)) site.DbPassword = p.DbPassword;
        }

        if (p.PortOverrides != null)
        {
            Config.Cluster.Databases ??= new Dictionary<string, DatabaseConfig>();
            // Each override sets only the 4GL port and creates a bare DatabaseConfig for an alias
            // not yet present. BuildCluster treats such an alias as an extra database unless it
            // matches a known name.
            foreach (var (alias, fourGL) in p.PortOverrides)
            {
                if (!Config.Cluster.Databases.TryGetValue(alias, out var db))
                {
                    db = new DatabaseConfig();
                    Config.Cluster.Databases[alias] = db;
                }
                db.FourGLPort = fourGL;
            }
        }
    }

    /// <summary>
    /// The six known databases always come first, numbered 0 to 5 in table order, whether or not
    /// config lists them; extra aliases from config follow. Cluster-wide sizing applies to every
    /// database unless its own entry overrides it. Problems with extra entries are collected in
    /// ConfigIssues instead of being thrown.
    /// </summary>
    public DatabaseCluster BuildCluster()
    {
        var cluster = new DatabaseCluster
        {
            Host = string.IsNullOrWhiteSpace(Config.Cluster?.Host) ? MachineInfo.BestAddress : Config.Cluster.Host,
        };

        // With no data path configured, each database path is a fixed folder plus the database
        // name.
        var dbDataPath = Config.Environment?.DbDataPath ?? @"C:\promundb\live";

        // Known catalog, in fixed port-plan order. Explicit ports per database in config
        // win (0 means: use the default from this table).
        var defaults = new[]
        {
            (Name: "dalrofen", FourGL: 50900, Sql: 60900, Desc: "Main ERP database"),
            (Name: "inc",    FourGL: 50901, Sql: 60901, Desc: "Income / Billing"),
            (Name: "exd",    FourGL: 50902, Sql: 60902, Desc: "Expenditure"),
            (Name: "rec",    FourGL: 50903, Sql: 60903, Desc: "Receipts"),
            (Name: "hrs",    FourGL: 50904, Sql: 60904, Desc: "HR & Payroll"),
            (Name: "arc",    FourGL: 50905, Sql: 60905, Desc: "Archive"),
        };
        var knownNames = defaults.Select(d => d.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var clusterUsers = Config.Cluster?.Users ?? 30;
        var hasSecondary = Config.Cluster?.SecondaryBroker ?? true;
        // The reserve is clamped to at least 0, and the per-broker server and client counts to at
        // least 1, so zero or negative config values never reach the calculator.
        var secondaryReserve = Math.Max(0, Config.Cluster?.SecondaryReserve ?? 5);
        var secondaryMpb = Math.Max(1, Config.Cluster?.SecondaryMpb ?? 5);
        var secondaryMa = Math.Max(1, Config.Cluster?.SecondaryMa ?? 1);
        var primaryDefault = !string.IsNullOrWhiteSpace(Config.Cluster?.PrimaryServerType)
            ? ParseServerType(Config.Cluster.PrimaryServerType) : BrokerType.FourGL;

        int order = 0;
        foreach (var d in defaults)
        {
            var dbCfg = Config.Cluster?.Databases?.GetValueOrDefault(d.Name);
            // A configured port of 0 or less falls back to the table's port. For example, a "rec"
            // entry with sqlPort 0 keeps the table's SQL port.
            Add(d.Name, dbCfg, dbCfg?.FourGLPort > 0 ? dbCfg.FourGLPort : d.FourGL,
                dbCfg?.SqlPort > 0 ? dbCfg.SqlPort : d.Sql, d.Desc, order++);
        }

        // Additional databases declared in config (any alias), catalogued after
        // the known six.
        int extraOrder = 0;
        foreach (var (name, dbCfg) in Config.Cluster?.Databases ?? new Dictionary<string, DatabaseConfig>())
        {
            // Known names are matched here ignoring case, so an alias that differs from a known
            // name only in case is never added as an extra.
            if (knownNames.Contains(name)) continue;
            if (dbCfg.FourGLPort <= 0)
            {
                cluster.ConfigIssues.Add(
                    $"Database '{name}' is declared in cluster.databases but has no 4GL port — it is not managed until cluster.databases.{name}.fourGLPort is set.");
                continue;
            }
            // An extra database with no SQL port is still added, but Add gives it no secondary
            // broker because its SQL port is not positive.
            if (hasSecondary && dbCfg.SqlPort <= 0)
                cluster.ConfigIssues.Add(
                    $"Database '{name}' has no SQL port (cluster.databases.{name}.sqlPort) — it will run without a secondary broker.");
            // For example, two extras without an Order get 100 and 101, which sorts them after the
            // known 0 to 5. extraOrder advances only for entries that are actually added.
            Add(name, dbCfg, dbCfg.FourGLPort, dbCfg.SqlPort,
                string.IsNullOrEmpty(dbCfg.Description) ? "Additional database" : dbCfg.Description,
                dbCfg.Order ?? (100 + extraOrder));
            extraOrder++;
        }

        return cluster;

        // Per-database settings win over cluster-wide ones for server type, user count and path.
        // The log path is the database path plus ".lg", and an entry with the same name is
        // overwritten. The secondary broker gets no user count, so its limits come from its
        // sqlBroker data or the fallbacks in BuildBrokerConfig.
        void Add(string name, DatabaseConfig? dbConfig, int fourGL, int sql, string desc, int order)
        {
            var primary = !string.IsNullOrWhiteSpace(dbConfig?.PrimaryServerType)
                ? ParseServerType(dbConfig.PrimaryServerType) : primaryDefault;
            var userCount = dbConfig?.Users ?? clusterUsers;
            var dbPath = dbConfig?.DbPath ?? Path.Combine(dbDataPath, name);
            cluster.Databases[name] = new DatabaseInstance
            {
                Name = name,
                Description = string.IsNullOrEmpty(dbConfig?.Description) ? desc : dbConfig.Description,
                FourGLPort = fourGL,
                SqlPort = sql,
                DbPath = dbPath,
                BrokerPfPath = string.Empty,
                LogFilePath = dbPath + ".lg",
                Order = order,
                BrokerConfig = BuildBrokerConfig(
                    dbConfig?.Broker, fourGL, primary, userCount,
                    hasSecondary, secondaryReserve, dbConfig?.SqlBroker?.MaxBrokerServers ?? secondaryMpb, 1),
                SqlBrokerConfig = (!hasSecondary || sql <= 0) ? null : BuildBrokerConfig(
                    dbConfig?.SqlBroker, sql, BrokerType.SQL, null,
                    hasSecondary, secondaryReserve: 5,
                    secondaryMpb: secondaryMpb, secondaryMa: secondaryMa),
            };
        }
    }

    public List<SiteProfile> BuildSiteProfiles()
    {
        // Maps each configured site one to one, in list order; an empty Sites list yields an empty
        // result.
        return Config.Sites.Select(s => new SiteProfile
        {
            Id = s.Id,
            Name = s.Name,
            DbUser = s.DbUser,
            DbPassword = s.DbPassword,
            CustomPropath = s.CustomPropath,
            PortOverrides = s.PortOverrides,
        }).ToList();
    }

    public Dictionary<string, RetentionPolicy> BuildRetentionPolicies()
    {
        var result = new Dictionary<string, RetentionPolicy>();
        if (Config.Backup?.RetentionPolicies != null)
        {
            foreach (var (name, p) in Config.Backup.RetentionPolicies)
            {
                result[name] = new RetentionPolicy
                {
                    Name = name,
                    KeepDaily = p.KeepDaily,
                    KeepWeekly = p.KeepWeekly,
                    KeepMonthly = p.KeepMonthly,
                    MinFreeDiskGb = p.MinFreeDiskGb,
                    VerifyAfterBackup = p.VerifyAfterBackup,
                };
            }
        }
        // A "Default" policy is always present. The key check is case-sensitive, so a configured
        // "default" sits beside an added "Default" that has default settings.
        if (!result.ContainsKey("Default"))
            result["Default"] = new RetentionPolicy { Name = "Default" };
        return result;
    }

    /// <summary>
    /// Collects readable issues without throwing; an empty list means none of the checks below
    /// fired. The cluster checks call BuildCluster, but its ConfigIssues are not copied into this
    /// list.
    /// </summary>
    public List<string> Validate()
    {
        var issues = new List<string>();

        var dlcPath = Config.Environment?.DlcPath;
        if (string.IsNullOrWhiteSpace(dlcPath))
        {
            issues.Add("DLC path is not configured and could not be auto-discovered.");
        }
        else if (!OePathValidator.IsValidOeInstall(dlcPath))
        {
            issues.Add($"DLC path '{dlcPath}' does not contain a valid OpenEdge installation (_mprosrv.exe not found).");
        }

        if (string.IsNullOrWhiteSpace(Config.Environment?.DalrofenRoot))
            issues.Add("Dalrofen root path is not configured and could not be auto-discovered.");

        if (string.IsNullOrWhiteSpace(Config.Environment?.DbDataPath))
            issues.Add("Database data path is not configured and could not be auto-discovered.");

        // The secondary broker's -n reservation must cover its own capacity: a broker at
        // -Mpb servers × -Ma clients per server would otherwise exhaust -n mid-run.
        if (Config.Cluster?.SecondaryBroker ?? true)
        {
            // For example, reserve 5 with Mpb 5 and Ma 2 allows 10 sessions, so an issue asks for
            // a reserve of at least 10. These fallbacks match BuildCluster's, although
            // BuildCluster also clamps the values.
            var reserve = Config.Cluster?.SecondaryReserve ?? 5;
            var servers = Config.Cluster?.SecondaryMpb ?? 5;
            var clients = Config.Cluster?.SecondaryMa ?? 1;
            if (reserve < servers * clients)
                issues.Add($"Secondary broker can accept {servers * clients} SQL sessions (-Mpb {servers} × -Ma {clients}) but only {reserve} are reserved in -n (cluster.secondaryReserve); raise the reserve to at least {servers * clients}.");

            // Shared server limit (-Mn): the secondary broker's servers (-Mpb) draw from
            // the same pool as the primary's, so -Mn must cover both.
            foreach (var db in BuildCluster().Databases.Values.Where(d => d.SqlBrokerConfig != null))
            {
                // For example, a primary -Mpb of 4 and a secondary -Mpb of 5 need a primary -Mn of
                // at least 9.
                var need = db.BrokerConfig.MaxBrokerServers + db.SqlBrokerConfig!.MaxBrokerServers;
                if (db.BrokerConfig.MaxServers < need)
                    issues.Add($"Database '{db.Name}': -Mn {db.BrokerConfig.MaxServers} does not cover the primary -Mpb {db.BrokerConfig.MaxBrokerServers} plus the secondary -Mpb {db.SqlBrokerConfig.MaxBrokerServers}; set broker.maxServers to at least {need}.");
            }
        }

        if (Config.Cluster?.Databases != null)
        {
            var portsUsed = new HashSet<int>();
            var sqlPortsUsed = new HashSet<int>();
            foreach (var (dbName, dbCfg) in Config.Cluster.Databases)
            {
                // Ports are compared as written in config, separately for 4GL and SQL. A 4GL and a
                // SQL port may share a number. 0 (or below) means "use the default" and is skipped.
                if (dbCfg.FourGLPort > 0 && !portsUsed.Add(dbCfg.FourGLPort))
                    issues.Add($"Duplicate 4GL port {dbCfg.FourGLPort} for database '{dbName}'.");
                if (dbCfg.SqlPort > 0 && !sqlPortsUsed.Add(dbCfg.SqlPort))
                    issues.Add($"Duplicate SQL port {dbCfg.SqlPort} for database '{dbName}'.");
            }
        }

        return issues;
    }

    // ---- Mapping Helpers ----

    private static BrokerType ParseServerType(string? type) => type?.ToUpperInvariant() switch
    {
        "4GL" => BrokerType.FourGL,
        "SQL" => BrokerType.SQL,
        "BOTH" => BrokerType.Both,
        _ => BrokerType.Both,
    };

    /// <summary>
    /// Each limit takes the first available of three values: the explicit data value, the
    /// ServerCalculator result (only when a user count is given), and a fixed fallback. For the SQL
    /// type, the fallback uses the secondary Mpb and Ma values. Host is always the machine's best
    /// address, whatever the cluster host is.
    /// </summary>
    private static BrokerConfig BuildBrokerConfig(
        BrokerConfigData? data,
        int port,
        BrokerType serverType,
        int? userCount = null,
        bool hasSecondary = true,
        int secondaryReserve = 5,
        int secondaryMpb = 5,
        int secondaryMa = 1)
    {
        var sp = userCount.HasValue
            ? ServerCalculator.Calculate(userCount.Value, hasSecondary, secondaryReserve, secondaryMpb, secondaryMa)
            : null;

        var isSecondary = serverType == BrokerType.SQL;

        return new BrokerConfig
        {
            MaxUsers = data?.MaxUsers ?? sp?.TotalProcesses ?? 35,
            MaxServers = data?.MaxServers ?? sp?.TotalServers ?? 15,
            MaxBrokerServers = data?.MaxBrokerServers ?? sp?.MaxPerBroker ?? (isSecondary ? secondaryMpb : 9),
            MaxClientsPerServer = data?.MaxClientsPerServer ?? sp?.MaxClientsPerServer ?? (isSecondary ? secondaryMa : 4),
            ServerIncrement = data?.ServerIncrement ?? sp?.ServerIncrement ?? 1,

            Host = MachineInfo.BestAddress,
            Port = port,
            NetworkProtocol = "TCP",
            ServerType = data?.ServerType != null ? ParseServerType(data.ServerType) : serverType,

            BufferPoolSize = data?.BufferPoolSize ?? 50000,
            LockTableSize = data?.LockTableSize ?? 50000,
            SpinCount = data?.SpinCount ?? 1,
            TableRangeSize = data?.TableRangeSize ?? 1000,
            IndexRangeSize = data?.IndexRangeSize ?? 2000,
            BiBufs = data?.BiBufs ?? 20,
            AppMemory = data?.AppMemory ?? 256,
            ProcedureCache = data?.ProcedureCache ?? 100,
            TempDirectory = data?.TempDirectory ?? string.Empty,
            CpInternal = data?.CpInternal ?? "ISO8859-1",
            CpStream = data?.CpStream ?? "ISO8859-1",
            CpColl = data?.CpColl ?? "Basic",
            CpCase = data?.CpCase ?? "Basic",
        };
    }

    /// <summary>
    /// Tries a config subfolder and then the folder itself, first under the application base
    /// directory and then under the current directory. When none exists, it returns the base
    /// directory's config path; LoadAsync then treats that file as missing, and SaveAsync creates
    /// it.
    /// </summary>
    private static string ResolveDefaultConfigPath()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var candidates = new[]
        {
            Path.Combine(baseDir, "config", "appsettings.json"),
            Path.Combine(baseDir, "appsettings.json"),
            Path.Combine(Directory.GetCurrentDirectory(), "config", "appsettings.json"),
            Path.Combine(Directory.GetCurrentDirectory(), "appsettings.json"),
        };
        return candidates.FirstOrDefault(File.Exists) ?? Path.Combine(baseDir, "config", "appsettings.json");
    }

    /// <summary>
    /// The defaults repeat BuildCluster's catalog ports and descriptions. Environment paths stay
    /// null, so MergeDiscovered can fill them and Validate reports them until it does.
    /// </summary>
    private static DalrofenMasterConfig CreateDefaultConfig()
    {
        return new DalrofenMasterConfig
        {
            Environment = new DalrofenEnvironmentConfig(),
            Cluster = new DatabaseClusterConfig
            {
                Host = MachineInfo.BestAddress,
                Databases = new Dictionary<string, DatabaseConfig>
                {
                    ["dalrofen"] = new() { Description = "Main ERP database", FourGLPort = 50900, SqlPort = 60900 },
                    ["inc"]    = new() { Description = "Income / Billing", FourGLPort = 50901, SqlPort = 60901 },
                    ["exd"]    = new() { Description = "Expenditure", FourGLPort = 50902, SqlPort = 60902 },
                    ["rec"]    = new() { Description = "Receipts", FourGLPort = 50903, SqlPort = 60903 },
                    ["hrs"]    = new() { Description = "HR & Payroll", FourGLPort = 50904, SqlPort = 60904 },
                    ["arc"]    = new() { Description = "Archive", FourGLPort = 50905, SqlPort = 60905 },
                },
            },
            Backup = new BackupSettingsConfig
            {
                DefaultType = "Online",
                RetentionPolicies = new Dictionary<string, RetentionPolicyConfig>
                {
                    ["Default"] = new(),
                },
            },
        };
    }

    /// <summary>
    /// Shared by loading and saving. It uses camelCase names, omits null properties when writing
    /// objects, and writes enums as camelCase strings while still accepting integers when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };
    /// <summary>Discovered value the user hasn't explicitly configured (never empty strings).</summary>
    internal static string? Pick(string? configuredValue, string? discoveredValue) =>
        string.IsNullOrWhiteSpace(configuredValue) && !string.IsNullOrWhiteSpace(discoveredValue)
            ? discoveredValue
            : null;
}
