using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Backup;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Schema;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Schema
{
    /// <summary>
    /// The real ports for OfflineSchemaApply, so every host runs the same wiring instead of repeating it.
    /// No logic here: stop / backup / start use an existing service method, and the three database-touching
    /// ports are thin holders for the target and the manager this host has.
    ///
    /// The backup is picked by broker state: running databases get an online backup, databases that are
    /// down get a cold copy.
    /// </summary>
    public static class OfflineSchemaApplyLive
    {
        /// <summary>How long to wait for the database to actually release its port / lock once brokers are stopped.</summary>
        private static readonly TimeSpan PortSettle = TimeSpan.FromSeconds(30);

        public static OfflineSchemaApply.Ports Create(DalrofenEnvironment env, DatabaseCluster cluster, OeProcessManager procs, BackupService backups, string user, string password)
        {
            OpenEdgeTarget Target(string db, int port)
            {
                // The path is built per call, so Target reflects the cluster and environment state
                // at the moment a port runs.
                var path = cluster.DbPathFor(db, env.DbDataPath);
                return new OpenEdgeTarget(env.DlcPath, db, ClientHost.Resolve(path, cluster.Host), port, user, password, path);
            }

            // Names missing from the cluster throw rather than returning null, so every port fails
            // fast on an unknown database.
            DatabaseInstance Inst(string name) => cluster.Databases.GetValueOrDefault(name)
                ?? throw new InvalidOperationException($"Unknown database: {name}");

            // Any holder state other than stopped counts as running.
            async Task<bool> IsRunning(string db) =>
                (await procs.GetHolderStateAsync(db)).State != DbHolderState.NoHolder;

            return new OfflineSchemaApply.Ports
            {
                ListSessions = db => ConnectedSessions.ListAsync(Target(db, Inst(db).FourGLPort)),
                IsRunning = IsRunning,

                // Live databases → one online probkup (the only supported way to copy a live DB);
                // down databases → a cold copy.
                Backup = async dbs =>
                {
                    var up = new List<string>();
                    var down = new List<string>();
                    // Each database is probed separately and classified once, so a broker that
                    // changes state after this point still gets the backup chosen here.
                    foreach (var d in dbs) (await IsRunning(d) ? up : down).Add(d);

                    // Failed outcomes carry the per-database detail when there is any; an outcome with
                    // no failures and a non-success result is a whole-job failure.
                    var failures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var details = new List<string>();
                    if (up.Count > 0)
                    {
                        // A failed online job returns before the cold-copy branch, so down
                        // databases are not copied and earlier detail is dropped.
                        var job = await backups.RunOnlineBackupAsync(up.ToArray());
                        foreach (var f in job.DatabaseResults.Where(r => !r.Succeeded))
                            failures[f.DatabaseName] = f.ErrorMessage ?? "probkup failed without a message";
                        if (!job.Succeeded)
                        {
                            // When the job fails but no database reports a failure, the whole up
                            // list is named, since the cause is job-level.
                            var failed = job.DatabaseResults.Where(r => !r.Succeeded).Select(r => r.DatabaseName).ToList();
                            return new OfflineSchemaApply.BackupOutcome(false,
                                job.ErrorMessage ?? "online backup failed for: " + string.Join(", ", failed.Count > 0 ? failed : up),
                                failures.Count > 0 ? failures : null);
                        }
                        var copied = job.DatabaseResults.Where(r => r.Succeeded)
                                        .Select(r => Path.GetFileName(r.BackupFilePath ?? r.DatabaseName));
                        details.Add($"online backup → {job.DestinationPath} ({string.Join(", ", copied)})");
                    }
                    if (down.Count > 0)
                    {
                        var job = await backups.RunOfflineBackupAsync(down.ToArray());
                        foreach (var f in job.DatabaseResults.Where(r => !r.Succeeded))
                            failures[f.DatabaseName] = f.ErrorMessage ?? "the cold copy failed without a message";
                        if (!job.Succeeded)
                        {
                            var failed = job.DatabaseResults.Where(r => !r.Succeeded).Select(r => r.DatabaseName).ToList();
                            return new OfflineSchemaApply.BackupOutcome(false,
                                job.ErrorMessage ?? "cold copy failed for: " + string.Join(", ", failed.Count > 0 ? failed : down),
                                failures.Count > 0 ? failures : null);
                        }
                        details.Add($"cold copy (database was down) → {job.DestinationPath} ({string.Join(", ", down)})");
                    }
                    // Success carries no per-database map; details joins the online and cold-copy
                    // summaries with "; ".
                    return new OfflineSchemaApply.BackupOutcome(true, string.Join("; ", details), null);
                },

                Stop = async db =>
                {
                    var inst = Inst(db);
                    // The 4GL broker is the thing that holds the database; when its port is closed
                    // there is nothing to stop, and that is not a failure.
                    if (!await OeProcessManager.IsPortOpenAsync("127.0.0.1", inst.FourGLPort, TimeSpan.FromSeconds(2)))
                        return (true, "brokers were not running");

                    var r = await procs.StopAsync(db);
                    if (!r.Success) return (false, r.ErrorMessage ?? "stop failed");

                    // "Stopped" is only true once the port refuses connections and the .lk is gone.
                    var deadline = DateTime.UtcNow + PortSettle;
                    while (DateTime.UtcNow < deadline)
                    {
                        var portOpen = await OeProcessManager.IsPortOpenAsync("127.0.0.1", inst.FourGLPort,
                                           TimeSpan.FromSeconds(1));
                        var lockHeld = File.Exists(inst.DbPath + ".lk");
                        if (!portOpen && !lockHeld) return (true, "brokers stopped; database closed");
                        // Polls about once a second, so the 30s settle window gives roughly 30
                        // checks; each port probe can add up to another second.
                        await Task.Delay(1000);
                    }
                    return (false, $"brokers were told to stop but the database is still open after {PortSettle.TotalSeconds:N0}s (port {inst.FourGLPort} or .lk still present)");
                },

                Start = async db =>
                {
                    var inst = Inst(db);
                    var results = new List<BrokerStartResult>();
                    results.Add(await procs.StartPrimaryAsync(db));
                    // The SQL broker is started only for databases with a SQL broker config, and
                    // only after the primary start has returned.
                    if (inst.SqlBrokerConfig is not null) results.Add(await procs.StartSqlAsync(db));
                    var failed = results.Where(r => !r.Success).Select(r => r.ErrorMessage).ToList();
                    // A failed start returns without the port wait, and the error messages of all
                    // failed brokers are joined with "; ".
                    if (failed.Count > 0) return (false, string.Join("; ", failed));

                    var deadline = DateTime.UtcNow + PortSettle;
                    while (DateTime.UtcNow < deadline)
                    {
                        // Success waits only on the 4GL port; the SQL port is named in the message
                        // but never probed.
                        if (await OeProcessManager.IsPortOpenAsync("127.0.0.1", inst.FourGLPort,
                                TimeSpan.FromSeconds(1)))
                            return (true, $"brokers started (4GL {inst.FourGLPort}{(inst.SqlBrokerConfig is not null ? $", SQL {inst.SqlPort})" : ")")}");
                        await Task.Delay(1000);
                    }
                    return (false, $"brokers were started but port {inst.FourGLPort} is not answering after {PortSettle.TotalSeconds:N0}s");
                },

                // The brokers are down by now, so the load and the stamp open the database single-user.
                Load = (db, path) => DfLoader.LoadAsync(Target(db, Inst(db).FourGLPort), path, singleUser: true),
                Stamp = (db, version, checksum, by) =>
                    SchemaVersionStamp.RecordAsync(Target(db, Inst(db).FourGLPort), version, checksum, by, singleUser: true),
            };
        }
    }
}
