namespace Telvonex.Dalrofen.Dba.Core.Models;

/// <summary>
/// Site-specific configuration that varies per installation.
/// </summary>
public class SiteProfile
{
    /// <summary>Profile identifier (e.g., "webserver", "custom-site").</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Human-readable name for this profile.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Database user used by all shortcut connections.</summary>
    public string DbUser { get; set; } = "user";

    /// <summary>Database password used by all shortcut connections.</summary>
    public string DbPassword { get; set; } = string.Empty;

    /// <summary>
    /// Override for the master client .pf path.
    /// </summary>
    public string? ClientPfOverride { get; set; }

    /// <summary>
    /// Custom port allocations.
    /// </summary>
    public Dictionary<string, int>? PortOverrides { get; set; }

    /// <summary>Propath entries appended to every DBA/cliente shortcut.</summary>
    public List<string> CustomPropath { get; set; } = [];
}
