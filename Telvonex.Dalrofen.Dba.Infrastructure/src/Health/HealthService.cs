/*
 * Reads one database's live health by running a fixed batch script in a _progres session against
 * its broker, then turning the HEALTH| lines the script prints into a DatabaseHealth. CheckAsync
 * finds the database and its credential, builds the connection target through ClientHost, and runs
 * the script with a 60-second timeout. It passes the output to Parse only when the session
 * reported no blocking error and exited with 0. Every failure path returns the same health object
 * with Error set and Reachable left false, so callers get a result rather than an exception.
 */
using System.Globalization;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Schema;
using Microsoft.Extensions.Logging;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Health;

/// <summary>
/// Live health of a database, read from its virtual system tables (<c>_Connect</c>,
/// <c>_ActBuffer</c>, <c>_Lock</c>, <c>_AreaStatus</c>, <c>_DbStatus</c>, <c>_Logging</c>) by one
/// <c>_progres</c> batch session against the running 4GL broker, with the resolved credential.
/// </summary>
public class HealthService
{
    /// <summary>
    /// Marks the lines the script writes on purpose; Parse strips it and splits the rest on '|', so
    /// any other session output is skipped.
    /// </summary>
    private const string Prefix = "HEALTH|";

    /// <summary>One <c>HEALTH|…</c> line per reading; the areas one line each.</summary>
    private static readonly string Script =
        "DEFINE VARIABLE n AS INTEGER NO-UNDO.\n" +
        "DEFINE VARIABLE locks AS INT64 NO-UNDO.\n" +
        "FOR EACH _Connect NO-LOCK WHERE _Connect._Connect-Usr <> ?: n = n + 1. END.\n" +
        "FIND FIRST _DbStatus NO-LOCK.\n" +
        "FIND FIRST _Startup NO-LOCK NO-ERROR.\n" +
        "PUT UNFORMATTED \"HEALTH|USERS|\" n \"|\" (IF AVAILABLE _Startup THEN _Startup._Startup-MaxUsers ELSE 0) SKIP.\n" +
        "FIND FIRST _ActBuffer NO-LOCK.\n" +
        "PUT UNFORMATTED \"HEALTH|BUFFER|\" _ActBuffer._Buffer-LogicRds \"|\" _ActBuffer._Buffer-OSRds SKIP.\n" +
        "FOR EACH _Lock NO-LOCK WHERE _Lock._Lock-Usr <> ?: locks = locks + 1. END.\n" +
        "PUT UNFORMATTED \"HEALTH|LOCKS|\" locks SKIP.\n" +
        "PUT UNFORMATTED \"HEALTH|BI|\" (_DbStatus._DbStatus-BiSize * 1024) SKIP.\n" +
        "FIND FIRST _Logging NO-LOCK.\n" +
        "PUT UNFORMATTED \"HEALTH|AI|\" (IF _Logging._Logging-AiBegin <> ? AND _Logging._Logging-AiBegin <> \"\" THEN \"yes\" ELSE \"no\") SKIP.\n" +
        "FOR EACH _AreaStatus NO-LOCK WHERE _AreaStatus._AreaStatus-Areanum > 1, FIRST _Area NO-LOCK WHERE _Area._Area-number = _AreaStatus._AreaStatus-Areanum:\n" +
        "  FIND LAST _AreaExtent NO-LOCK WHERE _AreaExtent._Area-number = _Area._Area-number NO-ERROR.\n" +
        "  PUT UNFORMATTED \"HEALTH|AREA|\" _AreaStatus._AreaStatus-Areanum \"|\" _AreaStatus._AreaStatus-Areaname \"|\"\n" +
        "    _AreaStatus._AreaStatus-Totblocks \"|\" _AreaStatus._AreaStatus-Hiwater \"|\" _Area._Area-blocksize \"|\"\n" +
        "    (IF AVAILABLE _AreaExtent AND _AreaExtent._Extent-type MODULO 2 = 1 THEN \"yes\" ELSE \"no\") SKIP.\n" +
        "END.\n" +
        "QUIT.\n";

    private readonly ILogger<HealthService> _logger;
    private readonly DalrofenEnvironment _env;
    private readonly DatabaseCluster _cluster;
    private readonly CredentialResolver _credentials;

    public HealthService(ILogger<HealthService> logger, DalrofenEnvironment env, DatabaseCluster cluster,
        CredentialResolver credentials)
    {
        _logger = logger;
        _env = env;
        _cluster = cluster;
        _credentials = credentials;
    }

    /// <summary>
    /// Reads the health of <paramref name="db"/> (the first database in startup order when null).
    /// Unreachable, with the reason, when the session cannot connect, is refused or fails.
    /// </summary>
    public async Task<DatabaseHealth> CheckAsync(string? db)
    {
        // When db is null and no database is configured, the name becomes empty and the lookup
        // below reports it as unknown.
        db ??= _cluster.StartupOrder().Select(d => d.Name).FirstOrDefault() ?? "";
        var health = new DatabaseHealth { DatabaseName = db };
        var instance = _cluster.Databases.GetValueOrDefault(db);
        if (instance is null)
        {
            health.Error = "unknown database: " + db;
            return health;
        }

        try
        {
            var (user, password) = await _credentials.ResolveAsync();
            var target = ClientHost.TargetFor(_env, _cluster, instance, user, password);
            var outcome = await ProgresSession.RunAsync(target, Script, timeout: TimeSpan.FromSeconds(60));
            // A blocking error is checked before the exit code, so its own message is reported
            // rather than the generic exit text.
            if (outcome.BlockingError is { } blocking)
            {
                health.Error = blocking;
                return health;
            }
            if (outcome.ExitCode != 0)
            {
                health.Error = $"VST read did not complete (exit {outcome.ExitCode}): {outcome.LastOutputLine}";
                return health;
            }
            Parse(outcome.Output, health);
            // Reachable is set only after a clean exit and a parse, so every early return and the
            // catch below leave it false.
            health.Reachable = true;
        }
        catch (Exception ex)
        {
            // Failures in credential resolution, target building or the session are logged and
            // become the Error text instead of propagating to the caller.
            _logger.LogWarning(ex, "Health read of {Db} failed", db);
            health.Error = ex.Message;
        }
        return health;
    }

    /// <summary>Fills <paramref name="health"/> from the <c>HEALTH|…</c> lines; other lines are ignored.</summary>
    private static void Parse(string output, DatabaseHealth health)
    {
        // An empty or unparseable field reads as 0 rather than failing the whole read; the
        // invariant culture keeps number parsing independent of the machine's locale.
        static long L(string s) => long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith(Prefix, StringComparison.Ordinal)) continue;
            // f[0] names the reading; each case's when guard skips a line with too few fields,
            // leaving that reading at its default value.
            var f = line[Prefix.Length..].Split('|');
            switch (f[0])
            {
                case "USERS" when f.Length >= 3:
                    health.ConnectedUsers = (int)L(f[1]);
                    health.MaxUsers = (int)L(f[2]);
                    break;
                case "BUFFER" when f.Length >= 3:
                    var logical = L(f[1]);
                    var os = L(f[2]);
                    // The hit rate is the share of logical reads not served by OS reads: 1000
                    // logical and 50 OS reads give 95.0, and zero logical reads give 0 instead of
                    // dividing by zero.
                    health.BufferHitPercent = logical > 0 ? Math.Round(100.0 * (logical - os) / logical, 1) : 0;
                    break;
                case "LOCKS" when f.Length >= 2:
                    health.LockEntries = L(f[1]);
                    break;
                case "BI" when f.Length >= 2:
                    // The script already multiplied the size by 1024, so the value is stored
                    // unchanged.
                    health.BeforeImageBytes = L(f[1]);
                    break;
                case "AI" when f.Length >= 2:
                    health.AfterImagingEnabled = f[1].Trim().Equals("yes", StringComparison.OrdinalIgnoreCase);
                    break;
                case "AREA" when f.Length >= 7:
                    // The fields are area number, name, total blocks, high-water mark, block size,
                    // and a yes/no growth flag that the script derives from the type of the area's
                    // last extent.
                    health.Areas.Add(new AreaUsage((int)L(f[1]), f[2].Trim(), L(f[3]), L(f[4]), (int)L(f[5]),
                        CanGrow: f[6].Trim().Equals("yes", StringComparison.OrdinalIgnoreCase)));
                    break;
            }
        }
    }
}
