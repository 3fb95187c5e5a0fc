using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Schema;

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

    /// <summary>
    /// The 4GL connection to <paramref name="db"/> as <paramref name="user"/>: its files under the
    /// data root, and the host its running broker answers on (else the cluster's).
    /// </summary>
    public static OpenEdgeTarget TargetFor(DalrofenEnvironment env, DatabaseCluster cluster, DatabaseInstance db, string user, string password)
    {
        var path = cluster.DbPathFor(db.Name, env.DbDataPath);
        return new OpenEdgeTarget(env.DlcPath, db.Name, Resolve(path, cluster.Host), db.FourGLPort, user, password, path);
    }
}
