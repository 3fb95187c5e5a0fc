// Stand-in for Telvonex.Observability (the maker's telemetry library, not served): the machine's
// observability token file.
using System.Text.Json;

namespace Telvonex.Observability;

/// <summary>
/// The machine-wide token file a Telvonex install is provisioned with
/// (<c>%ProgramData%\Telvonex Solutions\Observability\observability.json</c>): a JSON object with
/// <c>clientId</c>, <c>siteId</c>, <c>token</c> and optionally <c>endpoint</c>.
/// </summary>
public sealed class MachineObservabilitySettings
{
    /// <summary>Where the machine's token file lives.</summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Telvonex Solutions", "Observability", "observability.json");

    public string? ClientId { get; init; }
    public string? SiteId { get; init; }
    public string? Token { get; init; }
    public string? Endpoint { get; init; }

    /// <summary>The file's settings; null when it is missing, unreadable or not JSON.</summary>
    internal static MachineObservabilitySettings? Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize<MachineObservabilitySettings>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
