using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telvonex.Dalrofen.Dba.Configuration;

/// <summary>
/// Named environment profile for one site.
/// </summary>
public class SiteProfileConfig
{
    /// <summary>Unique site identifier.</summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>Human-readable display name.</summary>
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>Database user name.</summary>
    [JsonPropertyName("db_user")]
    public string DbUser { get; set; } = "user";

    /// <summary>Database password.</summary>
    [JsonPropertyName("db_password")]
    public string DbPassword { get; set; } = string.Empty;

    /// <summary>Non-standard PROPATH directories (e.g. local script copies).</summary>
    [JsonPropertyName("custom_propath")]
    public List<string> CustomPropath { get; set; } = [];

    /// <summary>Per-database port numbering overrides: db_name -> base_port.</summary>
    [JsonPropertyName("port_overrides")]
    public Dictionary<string, int>? PortOverrides { get; set; }
}
