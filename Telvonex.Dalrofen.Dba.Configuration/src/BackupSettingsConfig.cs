using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telvonex.Dalrofen.Dba.Configuration;

/// <summary>
/// Backup orchestration settings.
/// </summary>
public class BackupSettingsConfig
{
    /// <summary>Default root path for backup storage.</summary>
    [JsonPropertyName("default_destination")]
    public string? DefaultDestination { get; set; }

    /// <summary>"Online" (hot) or "Offline" (cold).</summary>
    [JsonPropertyName("default_type")]
    public string DefaultType { get; set; } = "Online";

    /// <summary>Retention policy name to apply by default.</summary>
    [JsonPropertyName("default_retention_policy")]
    public string DefaultRetentionPolicy { get; set; } = "Default";

    /// <summary>Named retention policies keyed by policy name.</summary>
    [JsonPropertyName("retention_policies")]
    public Dictionary<string, RetentionPolicyConfig> RetentionPolicies { get; set; } = new();
}

/// <summary>Retention rule set for a named backup policy.</summary>
public class RetentionPolicyConfig
{
    /// <summary>
    /// The three Keep counts are the number of daily, weekly and monthly backups kept under this
    /// policy.
    /// </summary>
    [JsonPropertyName("keep_daily")]
    public int KeepDaily { get; set; } = 7;

    [JsonPropertyName("keep_weekly")]
    public int KeepWeekly { get; set; } = 4;

    [JsonPropertyName("keep_monthly")]
    public int KeepMonthly { get; set; } = 3;

    /// <summary>
    /// Defaults to false when the key is absent.
    /// </summary>
    [JsonPropertyName("verify_after_backup")]
    public bool VerifyAfterBackup { get; set; }

    /// <summary>
    /// Measured in gigabytes; a fractional value such as 2.5 is allowed.
    /// </summary>
    [JsonPropertyName("min_free_disk_gb")]
    public double MinFreeDiskGb { get; set; } = 5.0;
}
