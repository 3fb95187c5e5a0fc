using System.Runtime.Versioning;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Telvonex.Dalrofen.Dba.Web;

/// <summary>Options for the dashboard web host.</summary>
public sealed class DalrofenDbaDashboardOptions
{
    /// <summary>
    /// The MasterConfig path to use; null falls back to the installed
    /// dalrofen-dba tool's config, when present.
    /// </summary>
    public string? MasterConfigPath { get; set; }
}

/// <summary>One collected dashboard refresh.</summary>
public sealed record DbaDashboardCapture(DashboardSnapshot Snapshot, HomeStatus Status, BackupReport? Backups);

/// <summary>
/// Collects the same dashboard snapshot the terminal gui draws - built fresh
/// per call, so nothing stateful is registered inside the server's DI
/// container and no MasterConfig path ever reaches a browser document.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DalrofenDbaDashboardService
{
    private readonly DalrofenDbaDashboardOptions _options;

    /// <summary>One refresh at a time.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DalrofenDbaDashboardService(DalrofenDbaDashboardOptions options)
        => _options = options;

    /// <summary>Collects one refresh; any exception during collection surfaces as a failed snapshot.</summary>
    public async Task<DbaDashboardCapture> CaptureAsync(bool includeLive, CancellationToken ct = default)
    {
        // The wait is cancellable, but once entered the collection calls below take no token and
        // run to completion.
        await _gate.WaitAsync(ct);
        try
        {
            // A fresh container per call means each refresh rereads config; disposing it at the
            // end releases everything it built.
            await using var provider = new ServiceCollection()
                .AddSingleton<ILoggerFactory>(NullLoggerFactory.Instance)
                .AddSingleton(typeof(Microsoft.Extensions.Logging.ILogger<>), typeof(Microsoft.Extensions.Logging.Logger<>))
                .AddDalrofenDbaServices()
                .BuildServiceProvider();

            // Must be set before any collector is resolved and used, or they would read the
            // default path.
            provider.GetRequiredService<ConfigManager>().DefaultConfigPath =
                _options.MasterConfigPath ?? DbaToolLocation.FindInstalledMasterConfig();

            var snapshot = await provider.GetRequiredService<DashboardCollector>().CollectAsync(includeLive);
            // When the snapshot already failed, backups are not collected and carry the same error
            // text instead.
            var backups = snapshot.Error is null
                ? await provider.GetRequiredService<BackupReportCollector>().CollectAsync()
                : BackupReport.Empty(snapshot.Error);
            return new DbaDashboardCapture(snapshot, HomeStatusBuilder.Build(snapshot, DateTime.UtcNow), backups);
        }
        catch (Exception ex)
        {
            // Any failure, including a missing config, becomes a failed snapshot for this machine
            // rather than an exception to the page.
            var snapshot = DashboardSnapshot.Failed(Environment.MachineName, ex.Message);
            return new DbaDashboardCapture(snapshot, HomeStatusBuilder.Build(snapshot, DateTime.UtcNow), BackupReport.Empty(ex.Message));
        }
        finally
        {
            // Released in finally so a thrown or failed refresh never blocks later callers.
            _gate.Release();
        }
    }
}
