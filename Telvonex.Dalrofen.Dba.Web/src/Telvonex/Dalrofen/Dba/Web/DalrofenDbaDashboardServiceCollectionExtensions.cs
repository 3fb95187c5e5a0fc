using System.Runtime.Versioning;
using Microsoft.Extensions.DependencyInjection;

namespace Telvonex.Dalrofen.Dba.Web;

/// <summary>Registers the dashboard services with a web host.</summary>
public static class DalrofenDbaDashboardServiceCollectionExtensions
{
    /// <summary>
    /// Registers the dashboard options, configured by the caller, and the
    /// dashboard service as singletons.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static IServiceCollection AddDalrofenDbaDashboard(this IServiceCollection services, Action<DalrofenDbaDashboardOptions>? configure = null)
    {
        // Options are built once at registration, so later changes to configuration sources are
        // not seen.
        var options = new DalrofenDbaDashboardOptions();
        configure?.Invoke(options);
        services.AddSingleton(options);
        // A singleton, so its gate serialises refreshes across all circuits and users of the host.
        services.AddSingleton<DalrofenDbaDashboardService>();
        return services;
    }
}
