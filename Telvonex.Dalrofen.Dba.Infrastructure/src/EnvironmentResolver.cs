using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Discovery;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Telvonex.Dalrofen.Dba.Infrastructure;

/// <summary>
/// Result of resolving the DALROFEN layout and the effective database cluster for the host process.
/// </summary>
public sealed record EnvironmentResolution(
    DalrofenEnvironment Environment,
    DevProfile? ActiveProfile,
    IReadOnlyList<string>? IgnoredConfiguredSettings = null,
    string? SavedOverlayPath = null);

/// <summary>
/// Resolves the paths once at startup and writes them into the shared DalrofenEnvironment and
/// DatabaseCluster instances.
/// </summary>
public sealed class EnvironmentResolver
{
    private IServiceProvider _services;

    public EnvironmentResolver(IServiceProvider services)
    {
        _services = services;
    }

    public async Task<EnvironmentResolution> ResolveAsync()
    {
        var oeDiscovery = _services.GetRequiredService<OeDiscoveryService>();
        var dalrofenDiscovery = _services.GetRequiredService<DalrofenDiscoveryService>();
        var configManager = _services.GetRequiredService<ConfigManager>();
        var logger = _services.GetRequiredService<ILogger<EnvironmentResolver>>();

        // Load config before discovery.
        await configManager.LoadAsync();

        // Activate the profile the user last picked, if any.
        DevProfile? active = null;
        var profileStore = _services.GetService<ProfileStore>();
        if (profileStore != null)
        {
            // The profile is applied before discovery so that discovery and merging see the
            // profile's settings rather than the plain config.
            await profileStore.LoadAsync();
            active = profileStore.GetActive();
            if (active != null)
            {
                configManager.ApplyProfile(active);
            }
        }

        // The DALROFEN discovery is seeded with the best DLC path, so the two discoveries must run
        // in this order.
        var det = await oeDiscovery.DiscoverAsync();
        var env = await dalrofenDiscovery.DiscoverAsync(det.BestDlcPath);
        // The saved settings are copied before merging, because MergeDiscovered changes the config
        // and the overrides must compare against what the user had saved.
        var savedEnvironment = configManager.Config.Environment?.Clone();

        configManager.MergeDiscovered(env);

        // A configured value that does not exist on this machine must never beat one
        // the machine produced.
        var ignored = EnvironmentOverrides.Apply(env, savedEnvironment);

        foreach (var setting in ignored)
        {
            logger.LogInformation(
                "{Setting} does not exist on this machine — using the discovered path instead", setting);
        }

        if (!env.IsValid)
        {
            // An invalid layout returns without saving or publishing, and the shared environment
            // and cluster keep their previous values.
            return new EnvironmentResolution(null, active, ignored);
        }

        // When there is a first-run offer and a confirmation service, the user is asked
        // to confirm it; without one the offer is saved as proposed.
        string? savedOverlayPath = null;

        var proposed = configManager.BuildFirstRunOffer(env, savedEnvironment);
        var confirmation = _services.GetService<IFirstRunConfirmation>();
        FirstRunDecision? decision = null;

        if (proposed != null && confirmation != null)
        {
            var hostname = configManager.Config.Cluster?.Host;
            // With no configured host the machine's own address is offered, so the confirmation
            // always receives a hostname.
            if (string.IsNullOrWhiteSpace(hostname))
            {
                hostname = MachineInfo.BestAddress;
            }

            decision = await confirmation.ConfirmAsync(proposed, env, hostname);
        }

        // Without a confirmation service the decision stays null and the offer is saved unchanged;
        // only an explicit Save of false skips saving.
        if (proposed != null && (decision?.Save ?? true))
        {
            var confirmed = decision?.Values ?? proposed;

            // The user's confirmation wins over detection: a path they typed in the
            // panel is not a detection, so it must not be filed under that provenance.
            if (decision?.Values != null)
            {
                ApplyConfirmedFirstRun(configManager, env, confirmed);
            }

            // Failing to write the overlay is logged but does not stop resolution; the paths are
            // still published and the overlay path stays null.
            try
            {
                savedOverlayPath = await configManager.SaveFirstRunAsync(confirmed);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not save the discovered environment to the local overlay");
            }
        }

        // Publish the resolved paths into the shared environment instance.
        var environment = _services.GetRequiredService<DalrofenEnvironment>();
        environment.DlcPath = env.DlcPath;
        environment.DalrofenRoot = env.DalrofenRoot;
        environment.DbDataPath = env.DbDataPath;
        environment.BackupPath = env.BackupPath;
        environment.WorkRoot = env.WorkRoot;

        var cluster = _services.GetRequiredService<DatabaseCluster>();
        var resolved = configManager.BuildCluster();
        cluster.Host = resolved.Host;
        // The cluster is emptied before refilling so that databases from an earlier resolution do
        // not survive.
        cluster.Databases.Clear();
        foreach (var (name, db) in resolved.Databases)
        {
            cluster.Databases[name] = db;
        }

        return new EnvironmentResolution(env, active, ignored, savedOverlayPath);
    }

    private static void ApplyConfirmedFirstRun(
        ConfigManager configManager,
        DalrofenEnvironment env,
        FirstRunOffer confirmed)
    {
        // Blank confirmed values leave the detected path and its provenance untouched; only the
        // DLC path and root are marked as user-confirmed.
        if (!string.IsNullOrWhiteSpace(confirmed.DlcPath))
        {
            env.DlcPath = confirmed.DlcPath;
            env.DlcDiscoverySource = DiscoverySource.Manual;
        }

        if (!string.IsNullOrWhiteSpace(confirmed.DalrofenRoot))
        {
            env.DalrofenRoot = confirmed.DalrofenRoot;
            env.DalrofenRootDiscoverySource = DiscoverySource.Manual;
        }

        if (!string.IsNullOrWhiteSpace(confirmed.DbDataPath))
        {
            env.DbDataPath = confirmed.DbDataPath;
        }

        if (!string.IsNullOrWhiteSpace(confirmed.BackupPath))
        {
            env.BackupPath = confirmed.BackupPath;
        }

        // The config is written from env rather than from the offer, so fields the user left blank
        // keep the detected values.
        configManager.Config.Environment ??= new DalrofenEnvironmentConfig();
        configManager.Config.Environment.DlcPath = env.DlcPath;
        configManager.Config.Environment.DalrofenRoot = env.DalrofenRoot;
        configManager.Config.Environment.DbDataPath = env.DbDataPath;
        configManager.Config.Environment.BackupPath = env.BackupPath;

        if (!string.IsNullOrWhiteSpace(confirmed.Host))
        {
            configManager.Config.Cluster ??= new DatabaseClusterConfig();
            configManager.Config.Cluster.Host = confirmed.Host;
        }
    }
}
