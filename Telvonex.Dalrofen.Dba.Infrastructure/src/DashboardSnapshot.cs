/*
 * Holds one observation of a host's ports, structures, backups, after-image states, volumes and
 * health, and reduces it to a 0 or 1 exit code.
 */
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Infrastructure.Structure;

namespace Telvonex.Dalrofen.Dba.Infrastructure;

/// <summary>
/// One atomic observation of the host for the dashboard.
/// </summary>
public sealed record DashboardSnapshot(
    string Host,
    DateTime TakenLocal,
    string? Error,
    IReadOnlyList<PortStatus> Ports,
    IReadOnlyList<StructureStatus> Structures,
    IReadOnlyList<BackupFreshness> Backups,
    IReadOnlyList<AfterImageStatus> AiStates,
    IReadOnlyList<DashboardVolume> Volumes,
    IReadOnlyList<DatabaseHealth> Health,
    int BackupStaleAfterDays)
{
    /// <summary>
    /// Sets the error and leaves every list empty, so SuggestedExitCode returns 1 through its error
    /// check; the 7-day threshold never comes into play.
    /// </summary>
    public static DashboardSnapshot Failed(string host, string error) => new(
        host, DateTime.Now, error, [], [], [], [], [], [], 7);

    /// <summary>
    /// Only ports of the 4GL broker type that are not open count here.
    /// </summary>
    public IEnumerable<PortStatus> DownPrimaries =>
        Ports.Where(p => p.BrokerType == BrokerType.FourGL && !p.IsOpen);

    /// <summary>
    /// 0 healthy, 1 when anything is down or degraded. A backup with no known age
    /// counts as stale.
    /// </summary>
    public int SuggestedExitCode(DateTime nowUtc)
    {
        if (Error != null || DownPrimaries.Any())
        {
            return 1;
        }

        var structBad = Structures.Any(s => !s.IsHealthy);
        var aiCritical = AiStates.Any(a => a.IsCritical);
        var hwCritical = Health.SelectMany(h => h.Areas).Any(a => a.IsCritical);
        // An unknown age becomes double.MaxValue, which always exceeds the threshold; an age of 8
        // days with a threshold of 7 is stale, while exactly 7 is not.
        var stale = Backups.Any(b => !b.Found || (b.AgeDays(nowUtc) ?? double.MaxValue) > BackupStaleAfterDays);

        return structBad || aiCritical || hwCritical || stale ? 1 : 0;
    }
}
