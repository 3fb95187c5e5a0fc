using Telvonex.Dalrofen.Dba.Infrastructure.Processes;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Discovery;

/// <summary>
/// One database found on disk, with whatever we could work out about how to reach it.
/// </summary>
public sealed record DiscoveredDatabase(
    string Name,
    string DbPath,        // path without the .db extension, e.g. c:\...\DATA\SUA
    long SizeBytes,
    bool HasStructureFile,
    bool HasBrokerLog,
    bool Locked,
    int? FourGLPort,      // 4GL broker port, if known
    int? SqlPort,         // SQL broker port, if known
    string? Host,
    int? Users,
    string? PrimaryServerType,
    int? MaxBrokerServers,
    int? MaxClientsPerServer,
    string? Source,       // where the ports were inferred from: running broker / start script / broker log
    IReadOnlyList<string> Notes);

/// <summary>
/// Finds Progress databases on disk and works out how each one is started.
///
/// A database is a set of files that share a base name:
///
///     SUA.db     the database file itself
///     SUA.st     structure definitions
///     SUA.lg     log - its header records the -S, -H, -n, -ServerType the broker was given
///     SUA.lk     lock file while a broker is using it
/// </summary>
public static class DatabaseDiscovery
{
    /// <summary>
    /// Scan folders for databases. Each folder contributes <c>.db</c> files;
    /// duplicates (same db path) are removed and hidden backup copies are skipped.
    /// </summary>
    public static IReadOnlyList<DiscoveredDatabase> ScanFolders(IEnumerable<string> folders)
    {
        var result = new List<DiscoveredDatabase>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Blank entries are dropped and repeated folders are visited once, ignoring case.
        foreach (var folder in folders.Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(folder)) continue;

            List<string> files;
            // The listing is materialised inside the try so that access errors raised during
            // enumeration skip the folder instead of escaping the loop.
            try { files = Directory.EnumerateFiles(folder, "*.db").ToList(); }
            catch { continue; } // no access / gone

            foreach (var file in files)
            {
                var name = Path.GetFileNameWithoutExtension(file);

                // "SUA.db~" style backup copies, and anything that is not a plain .db
                if (name.EndsWith("~", StringComparison.Ordinal)) continue;
                // Path.GetFileNameWithoutExtension strips only the last extension, so "X.db.db"
                // leaves "X.db" here; such names are skipped rather than treated as database
                // "X.db".
                if (name.EndsWith(".db", StringComparison.OrdinalIgnoreCase)) continue;

                var dbPath = Path.Combine(folder, name);
                // The dedup key is folder plus base name, compared case-insensitively, so the same
                // database reached through a differently cased folder is listed once.
                if (!seen.Add(dbPath)) continue;

                long size = 0;
                // Size stays 0 if the file vanishes or cannot be read between enumeration and this
                // call; the database is still listed.
                try { size = new FileInfo(file).Length; } catch { }

                var notes = new List<string>();
                var hasStructure = File.Exists(dbPath + ".st");
                if (!hasStructure) notes.Add("no .st structure file");

                result.Add(new DiscoveredDatabase(
                    Name: name,
                    DbPath: dbPath,
                    SizeBytes: size,
                    HasStructureFile: hasStructure,
                    HasBrokerLog: File.Exists(dbPath + ".lg"),
                    Locked: File.Exists(dbPath + ".lk"),
                    FourGLPort: null, SqlPort: null, Host: null, Users: null, PrimaryServerType: null,
                    MaxBrokerServers: null, MaxClientsPerServer: null,
                    Source: null, Notes: notes));
            }
        }

        return result;
    }

    /// <summary>
    /// Work out each database's broker port from the best evidence available,
    /// in priority order:
    /// <list type="number">
    ///   <item>a broker already running for that database,</item>
    ///   <item>the existing start script,</item>
    ///   <item>the database's own log (<c>.lg</c>), whose header records the
    ///   <c>-S</c>/<c>-n</c>/<c>-H</c>.</item>
    /// </list>
    /// </summary>
    public static IReadOnlyList<DiscoveredDatabase> Infer(
        IReadOnlyList<DiscoveredDatabase> candidates,
        string? legacyScriptPath = null,
        IReadOnlyList<BrokerPortLocator.BrokerCommand>? running = null)
    {
        // Passing an explicit list, even an empty one, avoids querying live processes.
        running ??= BrokerPortLocator.ListAll();

        // From the legacy start script
        var scriptStarts = new List<(string Name, int Port, int SqlPort)>();
        var scriptBrokers = new List<BrokerPortLocator.BrokerCommand>();
        if (!string.IsNullOrWhiteSpace(legacyScriptPath) && File.Exists(legacyScriptPath))
        {
            try
            {
                var text = File.ReadAllText(legacyScriptPath);
                // Both parsers read the same text; a read failure leaves both lists empty and the
                // script is simply ignored.
                scriptStarts.AddRange(LegacyStartScript.ParseStartDbCalls(text));
                scriptBrokers.AddRange(LegacyStartScript.ParseBrokerLines(text));
            }
            catch { }
        }

        var result = new List<DiscoveredDatabase>(candidates.Count);
        foreach (var db in candidates)
        {
            int? port = null, sqlPort = null;
            string? host = null, primary = null, source = null;
            int? users = null, maxBroker = null, maxClient = null;
            var notes = new List<string>(db.Notes);

            // Running broker (authoritative: it is what actually serves the database).
            //
            // Only a broker *of the right kind* counts:
            //   4GL  -> plain broker that is not a server process
            //   SQL  -> SQL broker
            var running4GL = running.FirstOrDefault(b =>
                !b.IsSqlBroker && b.Port > 0 && !b.IsServerProcess &&
                string.Equals(b.DatabaseName, db.Name, StringComparison.OrdinalIgnoreCase));
            // The running 4GL broker supplies every field at once, so its host, user and server
            // limits never mix with values from the script or log.
            if (running4GL != null)
            {
                port = running4GL.Port; host = running4GL.Host; users = running4GL.MaxUsers;
                maxBroker = running4GL.MaxBrokerServers; maxClient = running4GL.MaxClientsPerServer;
                primary = running4GL.ServerType; source = "running broker";
            }
            var runSql = running.FirstOrDefault(b =>
                b.IsSqlBroker && b.Port > 0 &&
                string.Equals(b.DatabaseName, db.Name, StringComparison.OrdinalIgnoreCase));
            // A running SQL broker may set Source even when the 4GL port later comes from the
            // script or log, in which case the later source overwrites it.
            if (runSql != null) { sqlPort = runSql.Port; source = "running broker"; }

            // Legacy start script
            if (port is null)
            {
                var s = scriptStarts.FirstOrDefault(c => string.Equals(c.Name, db.Name, StringComparison.OrdinalIgnoreCase));
                // The list holds value tuples, so FirstOrDefault yields a default tuple with a
                // null Name when nothing matches; the null Name is the "not found" test.
                if (s.Name != null)
                {
                    // A startdb call gives only ports, so host, users and limits stay null on this
                    // path; a running SQL port is kept in preference to the script's.
                    port = s.Port; sqlPort ??= s.SqlPort; source = "start script";
                }
                else
                {
                    var b = scriptBrokers.FirstOrDefault(c =>
                        !c.IsSqlBroker && c.Port > 0 && string.Equals(c.DatabaseName, db.Name, StringComparison.OrdinalIgnoreCase));
                    if (b != null)
                    {
                        port = b.Port; host = b.Host; users = b.MaxUsers; maxBroker = b.MaxBrokerServers;
                        maxClient = b.MaxClientsPerServer; primary = b.ServerType; source = "start script";
                    }
                }
            }
            if (sqlPort is null)
            {
                var b = scriptBrokers.FirstOrDefault(c =>
                    c.IsSqlBroker && c.Port > 0 && string.Equals(c.DatabaseName, db.Name, StringComparison.OrdinalIgnoreCase));
                // ??= keeps an earlier Source, so a database whose 4GL port came from a running
                // broker is not relabelled by a script SQL port.
                if (b != null) { sqlPort = b.Port; source ??= "start script"; }
            }

            // Database's own log - a record of how it was started
            if (port is null && db.HasBrokerLog)
            {
                try
                {
                    // Only the first 60 lines are read, because the launch parameters sit in the
                    // log header and logs can be large.
                    var headerLines = File.ReadLines(db.DbPath + ".lg").Take(60);
                    var header = LegacyStartScript.ParseBrokerLogHeader(string.Join('\n', headerLines));
                    // A header with no -S, or -S 0, leaves everything unset so the missing-port
                    // note is added below.
                    if (header.Port is > 0)
                    {
                        port = header.Port;
                        // ??= keeps any value already set; on this path the earlier stages found
                        // no 4GL port, so these are normally still null.
                        host ??= header.Host;
                        users ??= header.MaxUsers;
                        primary ??= header.ServerType;
                        source = "broker log";
                    }
                }
                catch { }
            }

            // The note names the configuration key to set, for example
            // cluster.databases.SUA.fourGLPort.
            if (port is null) notes.Add("no broker port found — set cluster.databases." + db.Name + ".fourGLPort");
            if (db.Locked)    notes.Add("lock file present (.lk) — in use");

            result.Add(db with
            {
                FourGLPort = port,
                SqlPort = sqlPort,
                Host = host,
                Users = users,
                PrimaryServerType = primary,
                MaxBrokerServers = maxBroker,
                MaxClientsPerServer = maxClient,
                Source = source,
                Notes = notes,
            });
        }

        return result;
    }
}
