using Telvonex.Dalrofen.Dba.Core.Models;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Processes;

/// <summary>
/// Pure function: builds the per-DB broker CLI arguments from a
/// DatabaseInstance, database path and host.
///
/// Two independent flag sets:
///   - 4GL broker: from db.BrokerConfig    → "-n N -Mn N -Mpb N -Ma N -Mi N -ServerType ..."
///   - SQL broker: from db.SqlBrokerConfig → "-Mpb N -Ma N -Mi N -ServerType SQL"
/// </summary>
public static class BrokerArgsBuilder
{
    /// <summary>Builds the 4GL broker args for this DB.</summary>
    public static string BuildPrimaryArgs(DatabaseInstance db, string dbPath, string host)
    {
        var bc = db.BrokerConfig;
        string serverType = bc.ServerType.ToServerTypeArg();
        // The path is quoted for spaces but not escaped, so a path containing a quote breaks the
        // argument; host is not quoted at all.
        return $"-db \"{dbPath}\" -H {host} -S {db.FourGLPort} -N TCP " +
               $"-n {bc.MaxUsers} -Mn {bc.MaxServers} -Mpb {bc.MaxBrokerServers} " +
               $"-Ma {bc.MaxClientsPerServer} -Mi {bc.ServerIncrement} -ServerType {serverType}";
    }

    /// <summary>
    /// Builds the SQL broker args for this DB.
    /// When db.SqlBrokerConfig is null, falls back to db.BrokerConfig.
    /// </summary>
    public static string BuildSqlArgs(DatabaseInstance db, string dbPath, string host)
    {
        // With no SQL config the SQL broker reuses the 4GL limits, but only -Mpb, -Ma and -Mi; -n
        // and -Mn are never passed to it.
        var bc = db.SqlBrokerConfig ?? db.BrokerConfig;
        return $"-db \"{dbPath}\" -m3 -H {host} -S {db.SqlPort} -N TCP " +
               $"-Mpb {bc.MaxBrokerServers} -Ma {bc.MaxClientsPerServer} -Mi {bc.ServerIncrement} " +
               $"-ServerType SQL";
    }
}
