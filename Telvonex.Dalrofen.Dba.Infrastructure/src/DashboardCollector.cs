using System.IO;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.AfterImage;
using Telvonex.Dalrofen.Dba.Infrastructure.Backup;
using Telvonex.Dalrofen.Dba.Infrastructure.Health;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Infrastructure.Structure;
using Microsoft.Extensions.DependencyInjection;

namespace Telvonex.Dalrofen.Dba.Infrastructure;

/// <summary>
/// Gathers the dashboard read model from the already-implemented infrastructure services.
/// Reads — never mutates — port / backup / volume / structure / health / AI-monitor state.
/// </summary>
/// <remarks>
/// <para><i>Sequential probes.</i> The services are called one after another, never concurrently.</para>
///
/// <para><i>Isolation.</i> The backup and volume reads degrade to "no backup" / no readings on their
/// own; the liveness probe reports a closed broker as unreachable rather than connecting to it. Any
/// other failure yields a failed snapshot carrying the error message.</para>
/// </remarks>
public sealed class DashboardCollector
{
    /// <summary>
    /// The clear message rendered when the environment is not discovered.
    /// </summary>
    public const string UndiscoveredMessage =
        "Environment not fully discovered. Run 'dalrofen-dba discover' first.";

    private readonly IServiceProvider _services;

    /// <summary>Creates a collector over the host's infrastructure services.</summary>
    public DashboardCollector(IServiceProvider services) => _services = services;

    /// <summary>
    /// Builds the dashboard snapshot. <paramref name="includeLive"/> gates the per-DB liveness probe
    /// (<see cref="HealthService.CheckAsync(string?)"/>); the port / structure / AI / backup / volume
    /// read always runs. A supplied <paramref name="resolved"/> environment avoids re-running
    /// discovery; when null, <see cref="EnvironmentResolver"/> runs first.
    /// </summary>
    public async Task<DashboardSnapshot> CollectAsync(
        bool includeLive,
        DalrofenEnvironment? resolved = null)
    {
        // Resolved outside the try, so a missing ConfigManager registration throws to the caller
        // instead of producing a failed snapshot.
        var configManager = _services.GetRequiredService<ConfigManager>();
        try
        {
            // A supplied environment is used as is; discovery runs only when it is null.
            var env = resolved ??
                      (await _services.GetRequiredService<EnvironmentResolver>().ResolveAsync())
                      .Environment;
            // Discovery can finish without an environment; this returns the fixed guidance message
            // rather than an exception text.
            if (env is null)
            {
                return DashboardSnapshot.Failed(Environment.MachineName, UndiscoveredMessage);
            }

            var cluster = _services.GetRequiredService<DatabaseCluster>();
            var processManager = _services.GetRequiredService<OeProcessManager>();

            // 1. Port status — narrow the machine-wide scan to the managed databases' expected
            //    endpoints.
            var allPorts = await processManager.GetAllPortStatusAsync();
            // A database with no SqlBrokerConfig expects only its Native broker, so an SQL-92
            // listener found for it on the machine is filtered out of the dashboard.
            var expected = cluster.StartupOrder()
                .SelectMany(d => d.SqlBrokerConfig is not null
                    ? new[]
                    {
                        (d.Name, BrokerType.FourGL),
                        (d.Name, BrokerType.SQL),
                    }
                    : new[] { (d.Name, BrokerType.FourGL) })
                .ToHashSet();
            // Ports for databases outside the cluster, or broker types not expected for a
            // database, are dropped. A managed database with no listener found simply has no row
            // here.
            var ports = allPorts
                .Where(p => expected.Contains((p.DatabaseName, p.BrokerType)))
                .ToList();

            // 2. Structure drift.
            var structures = _services.GetRequiredService<StructureService>().InspectAll();

            // 3. AfterImage freshness.
            var aiStates = await _services.GetRequiredService<AfterImageService>().GetAllStatusAsync();

            // 4. Backup freshness — parse the *.bkp names in the configured backup folder plus the
            //    cold copies and roll up the newest per DB. Degrades to "no backup" when the folder
            //    is missing or unreadable.
            var backups = ReadBackupFreshness(env, cluster);

            // 5. Volume free space — degrade to no readings.
            IReadOnlyList<DashboardVolume> volumes = ReadVolumes(env);

            // 6. Liveness / health — skips a closed broker as "unreachable".
            List<DatabaseHealth> healths = includeLive
                ? await CollectLiveHealthAsync(cluster, ports)
                : [];

            // DateTime.Now is local machine time, while backup file times are read as UTC.
            return new DashboardSnapshot(
                Environment.MachineName,
                DateTime.Now,
                Error: null,
                Ports: ports,
                Structures: structures,
                Backups: backups,
                AiStates: aiStates,
                Volumes: volumes,
                Health: healths,
                BackupStaleAfterDays: ResolveKeepDaily(configManager));
        }
        catch (Exception ex)
        {
            // Any failure after discovery, such as the port scan, structure inspection or
            // AfterImage status, loses all partial results; only the message is kept.
            return DashboardSnapshot.Failed(Environment.MachineName, ex.Message);
        }
    }

    // ---- per-DB liveness probe ------------------------------------------------------------------

    private async Task<List<DatabaseHealth>> CollectLiveHealthAsync(
        DatabaseCluster cluster,
        IReadOnlyList<PortStatus> ports)
    {
        // The user name is not used here; HealthService is called with the database name only.
        var (_, password) = await _services.GetRequiredService<CredentialResolver>().ResolveAsync();
        // Empty or whitespace passwords count as missing, so liveness yields no rows rather than
        // one failure per database.
        if (string.IsNullOrWhiteSpace(password))
        {
            // No credential → no connection: omit rather than fabricate an error.
            return [];
        }

        var svc = _services.GetRequiredService<HealthService>();
        var results = new List<DatabaseHealth>();
        // Rows follow cluster startup order, one per database.
        foreach (var db in cluster.StartupOrder())
        {
            // Only the Native broker gates the probe; a database whose SQL-92 broker is open but
            // Native is closed is still reported unreachable without a connection attempt.
            var nativeOpen = ports.Any(p => p.DatabaseName == db.Name && p.BrokerType == BrokerType.FourGL && p.IsOpen);
            results.Add(nativeOpen
                ? await svc.CheckAsync(db.Name)
                : new DatabaseHealth { DatabaseName = db.Name, Reachable = false, Error = "broker not listening" });
        }
        return results;
    }

    // ---- backup freshness (best-effort) ---------------------------------------------------------

    private static IReadOnlyList<BackupFreshness> ReadBackupFreshness(
        DalrofenEnvironment env,
        DatabaseCluster cluster)
    {
        var names = cluster.StartupOrder().Select(d => d.Name).ToList();
        try
        {
            if (string.IsNullOrWhiteSpace(env.BackupPath) || !Directory.Exists(env.BackupPath))
            {
                // Each database still gets a row, with no backup, zero size and no time, so the
                // dashboard lists every database.
                return names.Select(n => new BackupFreshness(n, false, null, 0)).ToList();
            }

            // Enumeration is deferred: files are read inside NewestBackupsPerDb, so an I/O failure
            // there still lands in the catch below.
            var files = Directory.GetFiles(env.BackupPath, "*.bkp")
                .Select(f =>
                {
                    var fi = new FileInfo(f);
                    return (fi.Name, fi.Length, fi.LastWriteTimeUtc);
                });
            var cold = BackupFolder.ColdCopies(env.BackupPath, names);
            return DashboardRollups.NewestBackupsPerDb(files, names, cold);
        }
        catch
        {
            // Same degraded rows as a missing folder, so a read failure and an absent folder look
            // alike.
            return names.Select(n => new BackupFreshness(n, false, null, 0)).ToList();
        }
    }

    // ---- volume free space (best-effort) --------------------------------------------------------

    private static IReadOnlyList<DashboardVolume> ReadVolumes(DalrofenEnvironment env)
    {
        // Data and backup paths on the same drive collapse to one row. For example, C:\db and
        // c:\bkp both give root C:\ under the case-insensitive comparison.
        var roots = new[] { env.DbDataPath, env.BackupPath }
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => Path.GetPathRoot(p!))
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Cast<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase);

        var volumes = new List<DashboardVolume>();
        foreach (var root in roots)
        {
            try
            {
                var drive = new DriveInfo(root);
                // A drive that is not ready, such as one with no media, is skipped without error.
                if (drive.IsReady)
                {
                    volumes.Add(new DashboardVolume(root, drive.AvailableFreeSpace, drive.TotalSize));
                }
            }
            catch { /* unreadable drive — omit rather than throw */ }
        }
        return volumes;
    }

    /// <summary>The resolved retention-policy <c>KeepDaily</c> (the cold-prune default), 7 on any failure.</summary>
    private static int ResolveKeepDaily(ConfigManager configManager)
    {
        try
        {
            var policies = configManager.BuildRetentionPolicies();
            var defaultName = configManager.Config.Backup?.DefaultRetentionPolicy;
            // A missing or blank configured name falls back to the policy named "Default".
            if (string.IsNullOrWhiteSpace(defaultName))
            {
                defaultName = "Default";
            }
            // If that policy is not defined, KeepDaily falls back to 7, the same value used when
            // policy building throws.
            return policies.TryGetValue(defaultName, out var p) ? p.KeepDaily : 7;
        }
        catch
        {
            return 7;
        }
    }
}

/// <summary>
/// A normalized, dependency-free volume row for the dashboard: free/total bytes and the percent
/// free. A volume record (not a framework type) so the dashboard view model stays free of a
/// <c>DriveInfo</c> dependency.
/// </summary>
public sealed record DashboardVolume(string Path, long FreeBytes, long TotalBytes)
{
    /// <summary>Free space as a percentage of total (1 dp); 0 when the volume reports no total.</summary>
    public double PercentFree => TotalBytes > 0 ? Math.Round(FreeBytes * 100.0 / TotalBytes, 1) : 0.0;
}
