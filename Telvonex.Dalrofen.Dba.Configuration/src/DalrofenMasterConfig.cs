using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telvonex.Dalrofen.Dba.Configuration;

/// <summary>
/// Master configuration object. Source of truth for all Dalrofen environment settings.
/// </summary>
public class DalrofenMasterConfig
{
    /// <summary>Named environment profiles, one per site.</summary>
    [JsonPropertyName("sites")]
    public List<SiteProfileConfig> Sites { get; set; } = [];

    /// <summary>Identifier of the default site for tools that don't specify one.</summary>
    [JsonPropertyName("default_site")]
    public string DefaultSite { get; set; } = "default";

    /// <summary>Database cluster configuration.</summary>
    [JsonPropertyName("cluster")]
    public DatabaseClusterConfig? Cluster { get; set; }

    /// <summary>Backup orchestration settings.</summary>
    [JsonPropertyName("backup_settings")]
    public BackupSettingsConfig? Backup { get; set; }

    /// <summary>
    /// Configured environment paths that <see cref="EnvironmentOverrides"/> applies over the
    /// discovered ones when usable. <c>null</c> (block absent) means no overrides at all.
    /// </summary>
    [JsonPropertyName("environment")]
    public DalrofenEnvironmentConfig? Environment { get; set; }
}
