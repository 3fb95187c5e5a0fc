// Stand-in for Telvonex.Observability (the maker's telemetry library, not served): the resolved
// options of one process's telemetry.
namespace Telvonex.Observability;

/// <summary>
/// What a process reports and where: its identity, the sources it listens to, and the resolved
/// export decision (<see cref="Exporting"/> with the reason in <see cref="ExportStatus"/>).
/// </summary>
public sealed class TelvonexObservabilityOptions
{
    /// <summary>The product the telemetry is reported under.</summary>
    public string Product { get; set; } = "";

    /// <summary>The <c>service.name</c> resource attribute.</summary>
    public string ServiceName { get; set; } = "";

    /// <summary>Share of traces kept, 0 to 1.</summary>
    public double TraceSampleRatio { get; set; } = 1d;

    /// <summary>Activity source names whose activities are exported.</summary>
    public List<string> ActivitySources { get; } = new();

    /// <summary>Meter names whose instruments are exported.</summary>
    public List<string> Meters { get; } = new();

    /// <summary><c>TelvonexObservability:Enabled</c>; true unless the settings turn it off.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>True when export is enabled, the machine holds a client token and an endpoint is set.</summary>
    public bool Exporting { get; set; }

    /// <summary>One line saying whether the run is exported, and if not, why not.</summary>
    public string? ExportStatus { get; set; }

    /// <summary>The client the machine reports for.</summary>
    public string? ClientId { get; set; }

    /// <summary>The site the machine reports for.</summary>
    public string? SiteId { get; set; }

    /// <summary>The OTLP endpoint (<c>TelvonexObservability:Endpoint</c>, else the machine file's).</summary>
    public string? Endpoint { get; set; }

    /// <summary>The host environment name, reported as <c>deployment.environment</c>.</summary>
    internal string EnvironmentName { get; set; } = "";

    /// <summary>The machine's client token, sent as the bearer credential of every export.</summary>
    internal string? Token { get; set; }
}
