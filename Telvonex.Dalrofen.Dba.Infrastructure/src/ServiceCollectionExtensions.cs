using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.AfterImage;
using Telvonex.Dalrofen.Dba.Infrastructure.Backup;
using Telvonex.Dalrofen.Dba.Infrastructure.Discovery;
using Telvonex.Dalrofen.Dba.Infrastructure.Health;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Infrastructure.Scheduling;
using Telvonex.Dalrofen.Dba.Infrastructure.Schema;
using Telvonex.Dalrofen.Dba.Infrastructure.Security;
using Telvonex.Dalrofen.Dba.Infrastructure.Shortcuts;
using Telvonex.Dalrofen.Dba.Infrastructure.Structure;
using Telvonex.Dalrofen.Dba.Schema;
using Microsoft.Extensions.DependencyInjection;

namespace Telvonex.Dalrofen.Dba.Infrastructure;

/// <summary>
/// Registers everything the hosts (the CLI, the web dashboard) resolve from the container. Logging
/// is left to the host.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>Adds the DBA services as singletons: one shared environment and cluster per container.</summary>
    public static IServiceCollection AddDalrofenDbaServices(this IServiceCollection services)
    {
        // Configuration and the shared, resolved state.
        services.AddSingleton<ConfigManager>();
        services.AddSingleton<DalrofenEnvironment>();
        // Built from the loaded config so database names resolve before EnvironmentResolver refills it.
        services.AddSingleton<DatabaseCluster>(sp =>
        {
            var config = sp.GetRequiredService<ConfigManager>();
            if (config.LoadedFrom is null) config.LoadAsync().GetAwaiter().GetResult();
            return config.BuildCluster();
        });
        services.AddSingleton<RunCredentials>();
        services.AddSingleton<IProtectedSecretStore, DpapiSecretStore>();
        services.AddSingleton<CredentialResolver>(sp => new CredentialResolver(
            sp.GetRequiredService<ConfigManager>(),
            sp.GetRequiredService<IProtectedSecretStore>(),
            sp.GetRequiredService<RunCredentials>()));
        services.AddSingleton<ProfileStore>();

        // Discovery.
        services.AddSingleton<OeDiscoveryService>();
        services.AddSingleton<DalrofenDiscoveryService>();
        services.AddSingleton<EnvironmentResolver>();

        // Operations.
        services.AddSingleton<OeProcessManager>();
        services.AddSingleton<StructureService>();
        services.AddSingleton<BackupService>();
        services.AddSingleton<TaskSchedulerService>();
        services.AddSingleton<AfterImageService>();
        services.AddSingleton<HealthService>();

        // Schema.
        services.AddSingleton<SchemaLoader>();
        services.AddSingleton<SchemaVersionTracker>();
        services.AddSingleton<SchemaExtractor>();

        // Shell and dashboards.
        services.AddSingleton<ShellShortcutWriter>();
        services.AddSingleton<DashboardCollector>();
        services.AddSingleton<BackupReportCollector>();

        // Services added by later work register here, one line each (keep alphabetical within a block).
        services.AddSingleton<ConfigBackupService>();
        services.AddSingleton<Firewall.FirewallService>();
        services.AddSingleton<Licensing.KeyGenerator>();
        services.AddSingleton<Odbc.OdbcService>();
        services.AddSingleton<PasswordRotationService>();
        services.AddSingleton<Odbc.SqlPrivilegeService>();
        services.AddSingleton<UserAdminService>();

        return services;
    }
}
