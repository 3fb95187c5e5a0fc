using System.Text.Json.Serialization;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Maintenance;

/// <summary>
/// The record of an open maintenance window: who opened it, why, until when, and what it
/// stopped. Kept as the window's marker by <see cref="MaintenanceWindowStore"/>; every command
/// that must respect the window reads this one file.
/// </summary>
/// <param name="Owner">DOMAIN\user that opened the window.</param>
/// <param name="Pid">Process id of the run that opened it (informational: the CLI exits long before the window ends).</param>
/// <param name="Machine">The machine the window was opened on.</param>
/// <param name="Reason">Free text shown to every command the window blocks.</param>
/// <param name="StartedUtc">When the window was opened.</param>
/// <param name="ExpiresUtc">When the lease lapses unless renewed.</param>
/// <param name="Databases">The databases the window owns, in startup order.</param>
/// <param name="Services">The Windows services this window itself stopped, to be started again on end.</param>
public sealed record MaintenanceLease(
    string Owner,
    int Pid,
    string Machine,
    string Reason,
    DateTimeOffset StartedUtc,
    DateTimeOffset ExpiresUtc,
    IReadOnlyList<string> Databases,
    IReadOnlyList<string> Services)
{
    /// <summary>True once the lease has passed its expiry without being renewed or ended.</summary>
    [JsonIgnore]
    public bool Expired => DateTimeOffset.UtcNow >= ExpiresUtc;
}
