// Stand-in for Telvonex.Observability (the maker's telemetry library, not served): the export
// decision from the settings and the machine's token file.
using Microsoft.Extensions.Configuration;

namespace Telvonex.Observability;

/// <summary>
/// Resolves a process's <see cref="TelvonexObservabilityOptions"/>: the <c>TelvonexObservability</c>
/// settings section (Enabled, Endpoint, ClientId, SiteId) over the machine's token file
/// (<see cref="MachineObservabilitySettings.DefaultPath"/>). Export happens only when enabled, with a
/// client token and an http(s) endpoint; otherwise <see cref="TelvonexObservabilityOptions.ExportStatus"/>
/// says why not and the run goes on unreported.
/// </summary>
public static class TelvonexObservabilityResolver
{
    /// <summary>The settings section the options are read from.</summary>
    public const string SectionName = "TelvonexObservability";

    public static TelvonexObservabilityOptions Resolve(IConfiguration configuration, string product, string service,
        string environmentName, Action<TelvonexObservabilityOptions>? configure)
    {
        IConfigurationSection section = configuration.GetSection(SectionName);
        var options = new TelvonexObservabilityOptions
        {
            Product = product,
            ServiceName = service,
            EnvironmentName = environmentName,
            Enabled = section.GetValue("Enabled", true),
        };
        configure?.Invoke(options);

        // The settings win over the machine file, field by field.
        string machinePath = MachineObservabilitySettings.DefaultPath;
        MachineObservabilitySettings? machine = MachineObservabilitySettings.Load(machinePath);
        options.ClientId = Blank(section["ClientId"]) ?? Blank(machine?.ClientId);
        options.SiteId = Blank(section["SiteId"]) ?? Blank(machine?.SiteId);
        options.Endpoint = Blank(section["Endpoint"]) ?? Blank(machine?.Endpoint);
        options.Token = Blank(machine?.Token);

        if (!options.Enabled)
            options.ExportStatus = $"not exported — {SectionName}:Enabled is false";
        else if (options.Token is null)
            options.ExportStatus = $"not exported — no client token in {machinePath}";
        else if (options.Endpoint is null)
            options.ExportStatus = $"not exported — no endpoint set ({SectionName}:Endpoint)";
        else if (!Uri.TryCreate(options.Endpoint, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            options.ExportStatus = $"not exported — endpoint '{options.Endpoint}' is not an http(s) address";
        else
        {
            options.Exporting = true;
            options.ExportStatus = $"exporting to {options.Endpoint}";
        }
        return options;
    }

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
