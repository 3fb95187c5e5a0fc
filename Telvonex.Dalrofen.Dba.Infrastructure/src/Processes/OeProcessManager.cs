using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Microsoft.Extensions.Logging;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Processes;

public class OeProcessManager
{
    private readonly ILogger<OeProcessManager> _logger;
    private readonly DalrofenEnvironment _env;
    private readonly DatabaseCluster _cluster;
    private const string LocalCheckHost = "127.0.0.1";
    private readonly ConcurrentDictionary<string, BrokerProcessInfo> _runningBrokers = new();

    public OeProcessManager(ILogger<OeProcessManager> logger, DalrofenEnvironment env, DatabaseCluster cluster)
    {
        _logger = logger;
        _env = env;
        _cluster = cluster;
    }

    /// <summary>
    /// Classifies how the database is held from the exit code of
    /// <c>proutil … -C holder</c> (OpenEdge's codes: 0 = no holder, 14 = single-user or a utility,
    /// 16 = a multi-user broker; see <see cref="DbHolderProbe.FromExitCode"/>).
    ///
    /// <para>This is the hard guard around starting a broker: starting a server against a
    /// database held in single-user would fail at best and lose the open session's work at
    /// worst. The caller MUST treat <see cref="DbHolderState.SingleUser"/>
    /// as “do not proceed” and <see cref="DbHolderState.Unknown"/> as “cannot prove it's
    /// safe — ask, don't proceed”, and only proceed on <see cref="DbHolderState.NoHolder"/>.</para>
    /// </summary>
    public async Task<DbHolderProbe> GetHolderStateAsync(string dbName)
    {
        // An unknown name is marked ToolAvailable = false, so a caller that switches on the probe
        // alone takes the "no evidence" path rather than the "probe ran" path.
        if (_cluster.Databases.GetValueOrDefault(dbName) is null)
        {
            return new DbHolderProbe(DbHolderState.Unknown, null, "unknown database: " + dbName)
            { ToolAvailable = false };
        }

        if (!OeExec.Exists(_env, "proutil"))
            return new DbHolderProbe(DbHolderState.Unknown, null,
                "proutil not found in the OpenEdge install")
            { ToolAvailable = false };

        var dbPath = _cluster.DbPathFor(dbName, _env.DbDataPath);
        try
        {
            var (code, stdout, stderr) = await OeExec.RunAsync(
                _env, "proutil", $"\"{dbPath}\" -C holder", HolderProbeTimeout);
            // A bare `proutil -C holder` prints diagnostics to STDERR (e.g. "(5564) This
            // database is not being accessed …"), so the detail must carry stderr too.
            var raw = string.IsNullOrWhiteSpace(stderr) ? stdout.Trim() : stderr.Trim();
            var detail = string.IsNullOrWhiteSpace(raw) ? null : raw;
            // A negative code is not a proutil exit status, so it is reported as Unknown rather
            // than passed to FromExitCode.
            if (code < 0)
                return new DbHolderProbe(DbHolderState.Unknown, null,
                    detail ?? "probe timed out");
            return DbHolderProbe.FromExitCode(code, detail);
        }
        catch (Exception ex)
        {
            return new DbHolderProbe(DbHolderState.Unknown, null, ex.Message);
        }
    }

    /// <summary>
    /// Starts the 4GL (primary) broker for one database with <c>_mprosrv.exe</c>, using the
    /// arguments built by <see cref="BrokerArgsBuilder"/>.
    /// </summary>
    public async Task<BrokerStartResult> StartPrimaryAsync(string dbName)
    {
        var db = _cluster.Databases.GetValueOrDefault(dbName);
        if (db is null)
            return BrokerStartResult.Fail($"Unknown database: {dbName}");

        // This port check runs before the holder probe. A broker that already answers on its
        // configured port is skipped here and never reaches the MultiUser branch, which therefore
        // only sees brokers that are not answering on that port.
        if (await IsPortOpenAsync(LocalCheckHost, db.FourGLPort, TimeSpan.FromSeconds(1)))
        {
            _logger.LogInformation("{Db} already running on port {Port}, skipping", dbName, db.FourGLPort);
            return BrokerStartResult.Skipped(dbName, db.FourGLPort);
        }

        // Guard: never start a broker while somebody is in the database in
        // single-user. The holder probe distinguishes "no one there",
        // "in use — DO NOT disturb it", and "a 4GL broker owns it".
        var holder = await GetHolderStateAsync(dbName);
        // NoHolder has no case of its own. It falls out of the switch and the start goes ahead, as
        // does Unknown when the tool is unavailable.
        switch (holder.State)
        {
            case DbHolderState.SingleUser:
                _logger.LogWarning("{Db} is open in single-user mode — not starting a broker", dbName);
                return BrokerStartResult.Fail(
                    $"{dbName} is open in SINGLE-USER mode by another session ({holder.Describe()}). " +
                    "Close that session (or wait for it to finish) and retry — starting a broker now would " +
                    "fail, and the open session's work may be lost.");

            case DbHolderState.MultiUser:
                _logger.LogInformation("{Db} is {State} — skipping", dbName, holder.Describe());
                return BrokerStartResult.Skipped(dbName, db.FourGLPort,
                    $"held by a broker (not answering on the configured port {db.FourGLPort}): {holder.Describe()}");

            // The guarded case must stay above the plain Unknown case. Otherwise every Unknown
            // would take the port-check fallback, including probes that ran but could not classify
            // the holder.
            case DbHolderState.Unknown when holder.ToolAvailable:
                // The probe ran but could not classify the holder. Refuse the start —
                // "can't tell" is never a green light.
                _logger.LogWarning("Could not determine holder state for {Db} ({Detail}) — refusing the start",
                    dbName, holder.Detail);
                return BrokerStartResult.Fail(
                    $"Could not determine whether {dbName} is in use ({holder.Describe()}). " +
                    "Retry when the database is less busy, or check with 'dalrofen-dba status'.");

            case DbHolderState.Unknown:
                // The probe tool itself is unavailable, so the guard has no evidence to act
                // on. Fall back to the port check, but never silently.
                _logger.LogWarning("proutil is not available for {Db} ({Detail}) — falling back to the port check",
                    dbName, holder.Detail);
                break;
        }

        var mprosrv = Path.Combine(_env.BinPath, "_mprosrv.exe");
        // The binary is checked only after the holder guard, so a refusal because of a single-user
        // session is reported even when the install is incomplete.
        if (!File.Exists(mprosrv))
            return BrokerStartResult.Fail($"_mprosrv.exe not found at {_env.BinPath}");

        var dbPath = _cluster.DbPathFor(dbName, _env.DbDataPath);
        var hostAddress = MachineInfo.BestAddress;
        var args = BrokerArgsBuilder.BuildPrimaryArgs(db, dbPath, hostAddress);

        _logger.LogInformation("Starting primary broker for {Db}: {Exe} {Args}", dbName, mprosrv, args);

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = mprosrv,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            var proc = new Process { StartInfo = psi };
            proc.Start();

            // Poll for the port rather than guessing — broker start can be slow on a big db.
            if (!await WaitForPortAsync(LocalCheckHost, db.FourGLPort, TimeSpan.FromSeconds(15)))
            {
                return BrokerStartResult.Fail(
                    $"Broker did not begin listening on port {db.FourGLPort} within 15s. See log: {db.LogFilePath}");
            }

            // These keys must match the ones removed in StopAsync, or stopped brokers stay listed
            // in RunningBrokers.
            _runningBrokers[$"{dbName}-primary"] = new BrokerProcessInfo
            {
                DatabaseName = dbName,
                ProcessId = proc.Id,
                Port = db.FourGLPort,
                BrokerType = BrokerType.FourGL,
                StartedAt = DateTime.UtcNow,
            };

            return BrokerStartResult.Ok(dbName, proc.Id, db.FourGLPort);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start primary broker for {Db}", dbName);
            return BrokerStartResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Starts the SQL-access broker. A SQL broker requires a primary
    /// already running against the same database.
    /// </summary>
    public async Task<BrokerStartResult> StartSqlAsync(string dbName)
    {
        var db = _cluster.Databases.GetValueOrDefault(dbName);
        if (db is null)
            return BrokerStartResult.Fail($"Unknown database: {dbName}");

        if (await IsPortOpenAsync(LocalCheckHost, db.SqlPort, TimeSpan.FromSeconds(1)))
        {
            _logger.LogInformation("{Db} SQL already running on port {Port}, skipping", dbName, db.SqlPort);
            return BrokerStartResult.Skipped(dbName, db.SqlPort);
        }

        var mprosrv = Path.Combine(_env.BinPath, "_mprosrv.exe");
        if (!File.Exists(mprosrv))
            return BrokerStartResult.Fail($"_mprosrv.exe not found at {_env.BinPath}");

        var dbPath = _cluster.DbPathFor(dbName, _env.DbDataPath);
        var hostAddress = MachineInfo.BestAddress;
        var args = BrokerArgsBuilder.BuildSqlArgs(db, dbPath, hostAddress);

        _logger.LogInformation("Starting SQL broker for {Db}: {Exe} {Args}", dbName, mprosrv, args);
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = mprosrv,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            var proc = new Process { StartInfo = psi };
            proc.Start();

            // The SQL broker gets twice the primary's window.
            if (!await WaitForPortAsync(LocalCheckHost, db.SqlPort, TimeSpan.FromSeconds(30)))
            {
                return BrokerStartResult.Fail(
                    $"SQL broker did not begin listening on port {db.SqlPort} within 30s. See log: {db.LogFilePath}");
            }

            _runningBrokers[$"{dbName}-sql"] = new BrokerProcessInfo
            {
                DatabaseName = dbName,
                ProcessId = proc.Id,
                Port = db.SqlPort,
                BrokerType = BrokerType.SQL,
                StartedAt = DateTime.UtcNow
            };

            return BrokerStartResult.Ok(dbName, proc.Id, db.SqlPort);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start SQL broker for {Db}", dbName);
            return BrokerStartResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Starts all brokers in startup order: every primary first, then the SQL brokers.
    /// </summary>
    public async Task<List<BrokerStartResult>> StartAllAsync()
    {
        var results = new List<BrokerStartResult>();

        foreach (var db in _cluster.StartupOrder())
        {
            _logger.LogInformation("Starting {Db} primary broker on port {Port}...", db.Name, db.FourGLPort);
            var result = await StartPrimaryAsync(db.Name);
            results.Add(result);

            // A skip sets Success as well as AlreadyRunning, so only real failures are logged.
            // Both failures and skips are still added to results.
            if (!result.Success && !result.AlreadyRunning)
                _logger.LogError("Failed to start {Db} primary: {Error}", db.Name, result.ErrorMessage);
        }

        // A single fixed pause between the two phases, not one per database, gives the primaries
        // time to settle before any SQL broker starts.
        await Task.Delay(3000);

        foreach (var db in _cluster.StartupOrder())
        {
            // A database without a SQL broker config gets no entry in results, so results can hold
            // fewer SQL entries than there are databases.
            if (db.SqlBrokerConfig is null)
            {
                _logger.LogInformation("No secondary broker configured for {Db}, skipping", db.Name);
                continue;
            }

            _logger.LogInformation("Starting {Db} SQL broker on port {Port}...", db.Name, db.SqlPort);
            var result = await StartSqlAsync(db.Name);
            results.Add(result);

            if (!result.Success && !result.AlreadyRunning)
                _logger.LogError("Failed to start {Db} SQL: {Error}", db.Name, result.ErrorMessage);
        }

        return results;
    }

    public async Task<BrokerStopResult> StopAsync(string dbName, BrokerType? brokerType = null)
    {
        if (_cluster.Databases.GetValueOrDefault(dbName) is null)
            return BrokerStopResult.Fail($"Unknown database: {dbName}");

        var mprshut = Path.Combine(_env.BinPath, "_mprshut.exe");
        if (!File.Exists(mprshut))
            return BrokerStopResult.Fail($"_mprshut.exe not found at {_env.BinPath}");

        var dbPath = _cluster.DbPathFor(dbName, _env.DbDataPath);
        // No explicit type (or Both) → the whole database is going down. Either cover is
        // false only for a single-broker stop.
        var fullStop = !brokerType.HasValue || brokerType == Core.Models.BrokerType.Both;

        // A database nobody holds has nothing to shut down, so this returns success without
        // running _mprshut. It reports the requested type, or Both when none was given.
        if ((await GetHolderStateAsync(dbName)).State == DbHolderState.NoHolder)
            return BrokerStopResult.Ok(dbName, brokerType ?? Core.Models.BrokerType.Both);

        var failures = new List<string>();
        // The label only feeds the log lines, and a null type counts as a full stop, labelled
        // "brokers".
        var label = fullStop ? "brokers"
                  : brokerType == Core.Models.BrokerType.SQL ? "SQL broker"
                  : "4GL broker";

        // STEP 1 — the shutdown itself. Always attempted, and any failure is recorded
        // rather than swallowed.
        try
        {
            _logger.LogInformation("Stopping {Db} {Label}: {Exe} -db {DbPath} -by",
                dbName, label, mprshut, dbPath);

            // Process.Start returns null when no new process was created. That is recorded as a
            // failure and the full-stop probe below still runs.
            var proc = Process.Start(new ProcessStartInfo
            {
                FileName = mprshut,
                Arguments = $"-db \"{dbPath}\" -by",
                UseShellExecute = false,
                CreateNoWindow = true,
            });

            if (proc is null)
            {
                failures.Add("_mprshut did not start");
            }
            else
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                // When the 30 s token fires, WaitForExitAsync throws instead of returning. The
                // catch below records that as a failure, so a timeout is never mistaken for exit
                // code 0.
                await proc.WaitForExitAsync(cts.Token);
                if (proc.ExitCode != 0)
                    failures.Add($"_mprshut exited {proc.ExitCode}");
                else
                {
                    _runningBrokers.TryRemove($"{dbName}-primary", out _);
                    _runningBrokers.TryRemove($"{dbName}-sql", out _);
                    _logger.LogInformation("{DbName} {Label} stopped", dbName, label);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stop {Db}", dbName);
            failures.Add(ex.Message);
        }

        // STEP 2 — for a full stop, verify with the holder probe that the database
        // really closed.
        if (!fullStop)
        {
            return failures.Count == 0
                ? BrokerStopResult.Ok(dbName, brokerType!.Value)
                : BrokerStopResult.Fail($"{dbName}: {string.Join("; ", failures)}", dbName);
        }

        // Only report a down database once it really is down.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        DbHolderProbe probe;
        // do/while runs the probe at least once even if the deadline has already passed. Each pass
        // can take up to HolderProbeTimeout plus a 1 s pause, so the loop can run well beyond 30
        // s. For example, with 15 s probes the last one can start at 29 s and end near 44 s.
        do
        {
            probe = await GetHolderStateAsync(dbName);
            if (probe.State == DbHolderState.NoHolder)
                break;
            await Task.Delay(1000);
        }
        while (DateTime.UtcNow < deadline);

        // The probe outranks _mprshut's own result. A closed database is reported as a success
        // even when _mprshut failed or timed out, and the failures are only logged.
        if (probe.State == DbHolderState.NoHolder)
        {
            if (failures.Count > 0)
            {
                _logger.LogWarning("{Db} is closed despite _mprshut reporting {Failure}",
                    dbName, string.Join("; ", failures));
            }
            return BrokerStopResult.Ok(dbName, Core.Models.BrokerType.Both);
        }

        if (probe.State is DbHolderState.SingleUser or DbHolderState.MultiUser)
        {
            return BrokerStopResult.Fail(
                $"{dbName} is STILL IN USE after shutdown ({probe.Describe()}). " +
                "Do NOT restart the server or kill processes — call support.",
                dbName);
        }

        // The probe ran but returned Unknown. That is not proof the database is closed, so this
        // fails even when _mprshut exited 0.
        if (probe.ToolAvailable)
        {
            return BrokerStopResult.Fail(
                $"{dbName}: could not verify the database closed ({probe.Describe()}). " +
                "Check 'dalrofen-dba status' before treating the stop as successful.",
                dbName);
        }

        // The probe tool itself is unavailable, so there is no evidence either way.
        _logger.LogWarning("Could not verify {Db} closed ({Detail})", dbName, probe.Detail);
        // With no probe tool there is no evidence either way, so the outcome falls back to
        // whatever _mprshut reported in step 1.
        return failures.Count > 0
            ? BrokerStopResult.Fail($"{dbName}: {string.Join("; ", failures)}", dbName)
            : BrokerStopResult.Ok(dbName, Core.Models.BrokerType.Both);
    }

    /// <summary>
    /// Stops all brokers in reverse startup order.
    /// </summary>
    public async Task<List<BrokerStopResult>> StopAllAsync()
    {
        var results = new List<BrokerStopResult>();

        // Databases are stopped in reverse startup order. Each call is a full stop, so each
        // database is probed until it closes or the deadline passes before the next one is
        // stopped.
        foreach (var db in _cluster.StartupOrder().Reverse())
        {
            // A failed stop does not halt the loop. The remaining databases are still stopped and
            // every outcome is returned.
            var result = await StopAsync(db.Name);
            results.Add(result);
        }

        return results;
    }

    /// <summary>
    /// Restarts both brokers for a database with a 2-second pause.
    /// The primary comes back first, then the SQL broker if one is configured.
    /// </summary>
    public async Task<List<BrokerStartResult>> RestartAsync(string dbName)
    {
        // No broker type is given, so this is a full stop, and its success already means the
        // holder probe saw the database closed, unless the probe tool was unavailable.
        var stop = await StopAsync(dbName);
        if (!stop.Success)
        {
            // A failed or unverifiable stop must NOT be followed by a start —
            // both "in use" and "could not verify" mean the old broker may still hold
            // the database, and stacking a fresh one on top locks every user out.
            return new List<BrokerStartResult>
            {
                BrokerStartResult.Fail(stop.ErrorMessage ?? $"stop failed for {dbName}; restart aborted")
            };
        }

        await Task.Delay(2000);

        var results = new List<BrokerStartResult>();
        // The primary's result does not gate the SQL start. A failed primary is followed by a SQL
        // attempt whose failure is also returned.
        var primary = await StartPrimaryAsync(dbName);
        results.Add(primary);

        // An unknown database yields null here, so no SQL start is attempted. StopAsync has
        // already failed for it above in any case.
        if (_cluster.Databases.GetValueOrDefault(dbName)?.SqlBrokerConfig is not null)
            results.Add(await StartSqlAsync(dbName));

        return results;
    }

    /// <summary>Attempts a TCP connection to (host, port); true if it opens within the timeout.</summary>
    public static async Task<bool> IsPortOpenAsync(string host, int port, TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, cts.Token);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Pings the 4GL port, and the SQL port where one is configured, of every database in
    /// the cluster's startup order.
    /// </summary>
    public async Task<List<PortStatus>> GetAllPortStatusAsync()
    {
        var timeout = TimeSpan.FromSeconds(2);

        // A SQL port is checked only when a SQL config exists and the port is positive. Otherwise
        // only the 4GL port appears.
        var checks = _cluster.StartupOrder()
            .SelectMany(db => db.SqlBrokerConfig is not null && db.SqlPort > 0
                ? new (string, int, BrokerType)[] { (db.Name, db.FourGLPort, BrokerType.FourGL), (db.Name, db.SqlPort, BrokerType.SQL) }
                : new (string, int, BrokerType)[] { (db.Name, db.FourGLPort, BrokerType.FourGL) })
            .ToList();

        var tasks = checks.Select(async t =>
        {
            return new PortStatus
            {
                DatabaseName = t.Item1,
                Port = t.Item2,
                BrokerType = t.Item3,
                IsOpen = await IsPortOpenAsync(LocalCheckHost, t.Item2, timeout),
            };
        });

        // The checks run concurrently, so the whole scan takes about one 2 s timeout rather than
        // the sum of all of them. WhenAll keeps the results in the same order as checks.
        return (await Task.WhenAll(tasks)).ToList();
    }

    /// <summary>
    /// Values are copied into a new list, so callers get a snapshot that later starts and stops do
    /// not change.
    /// </summary>
    public IReadOnlyList<BrokerProcessInfo> RunningBrokers => _runningBrokers.Values.ToList().AsReadOnly();

    /// <summary>
    /// Upper bound on the holder-state probe.
    /// </summary>
    public static TimeSpan HolderProbeTimeout { get; set; } = TimeSpan.FromSeconds(15);

    private async Task<bool> WaitForPortAsync(string host, int port, TimeSpan timeout)
    {
        var sw = Stopwatch.StartNew();
        // The deadline is tested only at the top of each pass, so a final attempt that starts just
        // before the timeout can overrun it by up to about 1 s.
        while (sw.Elapsed < timeout)
        {
            if (await IsPortOpenAsync(host, port, TimeSpan.FromMilliseconds(500)))
                return true;
            await Task.Delay(500);
        }
        return false;
    }
}

/// <summary>The process handle of a broker this tool has started in the current run.</summary>
public class BrokerProcessInfo
{
    public Process? Process { get; set; }
    public string DatabaseName { get; set; } = string.Empty;
    public int ProcessId { get; set; }
    public int Port { get; set; }
    public BrokerType BrokerType { get; set; }
    public DateTime StartedAt { get; set; }
}

/// <summary>Outcome of a broker start. A skip is both "success" and "already running" — the idempotency case.</summary>
public class BrokerStartResult
{
    public bool Success { get; set; }
    public string DatabaseName { get; set; } = string.Empty;
    public int ProcessId { get; set; }
    public int Port { get; set; }
    public bool AlreadyRunning { get; set; }
    public string? ErrorMessage { get; set; }

    public static BrokerStartResult Ok(string dbName, int pid, int port) =>
        new() { Success = true, DatabaseName = dbName, ProcessId = pid, Port = port };

    /// <summary>
    /// A skip carries its reason in ErrorMessage even though Success is true. Readers must check
    /// Success before treating ErrorMessage as an error.
    /// </summary>
    public static BrokerStartResult Skipped(string dbName, int port, string? detail = null) =>
        new() { Success = true, AlreadyRunning = true, DatabaseName = dbName, Port = port, ErrorMessage = detail };

    /// <summary>
    /// Fail leaves DatabaseName empty. Callers that need the name must take it from the message.
    /// </summary>
    public static BrokerStartResult Fail(string error) =>
        new() { Success = false, ErrorMessage = error };
}

/// <summary>
/// Outcome of a broker stop.
/// </summary>
public class BrokerStopResult
{
    public bool Success { get; set; }
    public string DatabaseName { get; set; } = string.Empty;
    public BrokerType BrokerType { get; set; }
    public string? ErrorMessage { get; set; }

    public static BrokerStopResult Ok(string dbName, BrokerType bt) =>
        new() { Success = true, DatabaseName = dbName, BrokerType = bt };

    /// <summary>
    /// A stop failure carries the name only when one is passed in. The unknown-database and
    /// missing-_mprshut failures leave it empty.
    /// </summary>
    public static BrokerStopResult Fail(string error, string? dbName = null) =>
        new() { Success = false, DatabaseName = dbName ?? string.Empty, ErrorMessage = error };
}

/// <summary>State of a single broker port for the management GUI.</summary>
public class PortStatus
{
    public int Port { get; set; }
    public string DatabaseName { get; set; } = string.Empty;
    public BrokerType BrokerType { get; set; }
    public bool IsOpen { get; set; }
}
