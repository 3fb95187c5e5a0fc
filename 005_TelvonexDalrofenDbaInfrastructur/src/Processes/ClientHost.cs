using Telvonex.Dalrofen.Dba.Core;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Processes;

/// <summary>
/// The <c>-H</c> a client should connect with. A broker started with a host name refuses loopback
/// clients and a loopback-bound one answers only on 127.0.0.1, so the host the running broker was
/// started with wins.
/// </summary>
public static class ClientHost
{
    /// <summary>
    /// The <c>-H</c> of the running 4GL broker for <paramref name="dbPath"/>, else
    /// <paramref name="fallback"/>, else <see cref="MachineInfo.BestAddress"/>.
    /// </summary>
    public static string Resolve(string dbPath, string? fallback = null)
    {
        var running = BrokerPortLocator.ListAll().FirstOrDefault(b =>
            !b.IsSqlBroker && !b.IsServerProcess && !string.IsNullOrWhiteSpace(b.Host) &&
            BrokerPortLocator.Serves(b, dbPath));
        if (running?.Host is { } host) return host;
        return string.IsNullOrWhiteSpace(fallback) ? MachineInfo.BestAddress : fallback;
    }
}
