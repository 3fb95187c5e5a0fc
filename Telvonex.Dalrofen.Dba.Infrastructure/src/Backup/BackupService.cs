using System.Diagnostics;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Infrastructure.Structure;
using Microsoft.Extensions.Logging;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Backup;

/// <summary>
/// Database backup and restore via OpenEdge tools.
/// Two modes:
///   Online  — uses probkup (zero downtime, brokers keep running)
///   Offline — stops running brokers first, then copies the database files
/// </summary>
public class BackupService
{
    private readonly ILogger<BackupService> _logger;
    private readonly DalrofenEnvironment _env;
    private readonly DatabaseCluster _cluster;
    private readonly OeProcessManager? _procMgr;

    public BackupService(
        ILogger<BackupService> logger,
        DalrofenEnvironment env,
        DatabaseCluster cluster,
        OeProcessManager? procMgr = null)
    {
        _logger = logger;
        _env = env;
        _cluster = cluster;
        _procMgr = procMgr;
    }

    /// <summary>
    /// Online backup using probkup. Database stays running.
    /// </summary>
    public async Task<BackupJob> RunOnlineBackupAsync(
        string[]? databaseNames = null,
        string? destinationPath = null,
        RetentionPolicy? policy = null)
    {
        bool verifyAfterBackup = policy?.VerifyAfterBackup ?? false;
        var job = new BackupJob
        {
            Type = BackupType.Online,
            DatabaseNames = databaseNames ?? _cluster.Databases.Keys.ToArray(),
            DestinationPath = destinationPath ?? _env.BackupPath,
            StartedAt = DateTime.UtcNow
        };

        if (!OeExec.Exists(_env, "probkup"))
        {
            job.ErrorMessage = $"probkup (.exe/.bat) not found at {_env.BinPath}";
            job.Succeeded = false;
            return job;
        }

        var results = new List<BackupDatabaseResult>();
        string backupDir = job.DestinationPath;

        if (!Directory.Exists(backupDir))
            Directory.CreateDirectory(backupDir);

        foreach (var dbName in job.DatabaseNames)
        {
            // Unknown names are reported per database and do not stop the loop. They also make the
            // whole job fail.
            if (_cluster.Databases.GetValueOrDefault(dbName) is null)
            {
                results.Add(new() { DatabaseName = dbName, Succeeded = false,
                    ErrorMessage = $"Unknown database: {dbName}" });
                continue;
            }

            try
            {
                string dbPath = _cluster.DbPathFor(dbName, _env.DbDataPath);
                // Uses local time with one-second resolution. Two backups of the same database
                // within the same second would map to the same file name.
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string bkpFile = Path.Combine(backupDir, $"{dbName}_{timestamp}.bkp");

                _logger.LogInformation("Online backup: {Db} → {Bkp}", dbName, bkpFile);

                var (exit, output, error) = await OeExec.RunAsync(
                    _env, "probkup", $"online \"{dbPath}.db\" \"{bkpFile}\"", TimeSpan.FromMinutes(30));

                if (exit != 0)
                {
                    results.Add(new() { DatabaseName = dbName, Succeeded = false,
                        ErrorMessage = $"probkup failed (exit {exit}): {OeExec.DescribeFailure(output, error) ?? "no output"}" });
                    continue;
                }

                if (File.Exists(bkpFile))
                {
                    var info = new FileInfo(bkpFile);
                    var dbResult = new BackupDatabaseResult
                    {
                        DatabaseName = dbName,
                        BackupFilePath = bkpFile,
                        SizeBytes = info.Length,
                        Succeeded = true
                    };

                    _logger.LogInformation("Backup complete: {Db} → {Bkp} ({Size} bytes)", dbName, bkpFile, info.Length);

                    // The result of verification is recorded only as Verified. A Failed or
                    // Inconclusive outcome leaves Succeeded true, so a backup that does not verify
                    // still counts as a successful backup. Inconclusive (the broker still holds the
                    // database right after an online backup) proves nothing, so it stays null.
                    if (verifyAfterBackup)
                    {
                        var v = await VerifyAsync(dbName, bkpFile);
                        dbResult.Verified = v.State == VerifyState.Inconclusive ? null : v.IsVerified;
                    }

                    results.Add(dbResult);
                }
                else
                {
                    results.Add(new() { DatabaseName = dbName, Succeeded = false,
                        ErrorMessage = "Backup file was not created" });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Backup failed for {Db}", dbName);
                results.Add(new() { DatabaseName = dbName, Succeeded = false, ErrorMessage = ex.Message });
            }
        }

        job.DatabaseResults = results.ToArray();
        job.CompletedAt = DateTime.UtcNow;
        // The job succeeds only if every database succeeded, and the total size is filled in only
        // then. An empty name list counts as success, with a size of zero.
        job.Succeeded = results.All(r => r.Succeeded);
        if (job.Succeeded)
            job.SizeBytes = results.Sum(r => r.SizeBytes ?? 0);

        return job;
    }

    /// <summary>
    /// Is there room on the destination for these backups?
    /// Sums the size of every database file and compares it with the free space
    /// on the destination drive.
    /// </summary>
    public SpaceCheck CheckSpace(IEnumerable<string> dbNames, string? destinationPath = null)
    {
        string dest = destinationPath ?? _env.BackupPath;
        var perDb = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        // Reuse the same resolver the backup itself uses, so the check measures what the backup copies.
        var structure = new StructureService(Microsoft.Extensions.Logging.Abstractions.NullLogger<StructureService>.Instance,
                                             _env, _cluster);
        foreach (string db in dbNames)
        {
            long bytes = 0;
            // Uses the same file list as the offline copy. Files that are missing or unreadable
            // count as 0 bytes, so the requirement can come out lower than the real size.
            foreach (string file in structure.ResolveDatabaseFiles(db))
            {
                try { if (File.Exists(file)) bytes += new FileInfo(file).Length; } catch { }
            }
            perDb[db] = bytes;
        }

        long free = 0;
        try
        {
            // If the destination root cannot be resolved, or the drive cannot be queried, free
            // space stays 0. Any non-zero requirement then reports as not fitting.
            string root = Path.GetPathRoot(Path.GetFullPath(dest)) ?? "";
            if (!string.IsNullOrWhiteSpace(root)) free = new DriveInfo(root).AvailableFreeSpace;
        }
        catch { }

        return new SpaceCheck(perDb.Values.Sum(), free, dest, perDb);
    }

    public sealed record SpaceCheck(
        long RequiredBytes,
        long FreeBytes,
        string Destination,
        IReadOnlyDictionary<string, long> PerDatabase)
    {
        /// <summary>Headroom beyond the raw file size.</summary>
        public const double SafetyFactor = 1.10;
        /// <summary>
        /// Adds 10% to the requirement. For example, 10 GiB of files needs 11 GiB free, and with 9
        /// GiB free the shortfall is 2 GiB.
        /// </summary>
        public long RequiredWithHeadroom => (long)(RequiredBytes * SafetyFactor);
        public bool Fits => FreeBytes >= RequiredWithHeadroom;
        public long ShortfallBytes => Fits ? 0 : RequiredWithHeadroom - FreeBytes;
    }

    /// <summary>
    /// Did the backup actually work? Run prorest in verify mode against the database
    /// the backup belongs to.
    ///
    /// Three outcomes, and they are NOT interchangeable:
    ///   Verified       — prorest read the archive, exit 0
    ///   Failed         — prorest ran and reported a non-zero exit
    ///   Inconclusive   — verification could not be performed: the database was in
    ///                    use, the target was missing, access was denied, prorest
    ///                    could not be run, or the verify pass took too long and was
    ///                    abandoned. Nothing has been shown about the archive itself.
    /// </summary>
    public enum VerifyState { Verified, Failed, Inconclusive }

    public sealed record VerifyResult(VerifyState State, string Detail = "")
    {
        public bool IsVerified => State == VerifyState.Verified;
    }

    /// <summary>prorest "&lt;db&gt; &lt;bkp&gt; -vf" output lines that mean verification was
    /// BLOCKED rather than that the archive is damaged. Checked in order; first hit wins.
    /// Everything else is judged by the exit code.</summary>
    internal static string? FindBlocker(string output)
    {
        if (string.IsNullOrWhiteSpace(output))
            return null;

        // Lines are split on '\n' and trimmed, so Windows "\r\n" endings still match. The first
        // matching line decides the blocker.
        foreach (string line in output.Split('\n'))
        {
            string l = line.Trim();
            if (l.Length == 0)
                continue;

            if (l.Contains("in use in multi-user mode", StringComparison.OrdinalIgnoreCase))
                return "the database is running — prorest cannot verify against a live database; stop it first (stop --execute), then verify";
            if (l.Contains("Cannot find database", StringComparison.OrdinalIgnoreCase))
                return "target database not found — prorest verifies a backup against its own database, which must exist";
            if (l.Contains("do not have permission", StringComparison.OrdinalIgnoreCase) ||
                l.Contains("Insufficient access", StringComparison.OrdinalIgnoreCase))
                return l;
        }
        return null;
    }

    private static string FirstLine(string output, int exitCode)
    {
        // Uses the first non-blank line as the failure detail. If there is no output at all, it
        // falls back to the exit code.
        var l = output.Split('\n').FirstOrDefault(x => x.Trim().Length > 0)?.Trim();
        return string.IsNullOrWhiteSpace(l) ? $"prorest exited {exitCode}" : l;
    }

    /// <summary>
    /// Time allowed for a verify pass: 15 minutes plus 10 minutes per GiB of archive,
    /// counting at least one GiB.
    /// </summary>
    public static TimeSpan VerifyTimeoutFor(long backupBytes)
    {
        // Sizes under 1 GiB, including 0 when the file is missing or unreadable, count as 1 GiB.
        double gib = Math.Max(1.0, backupBytes / (double)(1L << 30));
        return TimeSpan.FromMinutes(15 + gib * 10);
    }

    public async Task<VerifyResult> VerifyAsync(string dbName, string backupFile, TimeSpan? timeout = null)
    {
        string targetDb = _cluster.DbPathFor(dbName, _env.DbDataPath);

        if (!OeExec.Exists(_env, "prorest"))
            return new VerifyResult(VerifyState.Inconclusive, $"prorest not found in {_env.BinPath}");

        long size = 0;
        // A size that cannot be read leaves the size at 0, which gives the minimum timeout rather
        // than an error.
        try { if (File.Exists(backupFile)) size = new FileInfo(backupFile).Length; } catch { }
        TimeSpan limit = timeout ?? VerifyTimeoutFor(size);

        try
        {
            var psi = OeExec.Build(_env, "prorest", $"\"{targetDb}\" \"{backupFile}\" -vf", redirectOutput: true);

            using var process = new System.Diagnostics.Process { StartInfo = psi };
            process.Start();
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();

            // Bounded, and KILL ON TIMEOUT: cancelling the wait does not terminate the
            // process, so a timed-out verify pass is killed and reported as inconclusive.
            try
            {
                // The wait is bounded by a limit that grows with archive size. For a 3 GiB archive
                // the limit is 15 + 3 × 10 = 45 minutes, and for anything under 1 GiB it is 25
                // minutes.
                await process.WaitForExitAsync(new CancellationTokenSource(limit).Token);
            }
            catch (OperationCanceledException)
            {
                // A cancelled wait leaves prorest running, so the whole process tree is killed
                // here. Any failure to kill is ignored, because the result is Inconclusive either
                // way.
                try { process.Kill(entireProcessTree: true); } catch { }
                return new VerifyResult(VerifyState.Inconclusive,
                    $"prorest did not finish within {limit.TotalMinutes:0} min — verification incomplete, not a bad backup");
            }

            // Both streams are read concurrently from the moment the process starts. This keeps a
            // full pipe buffer from stalling prorest before it exits, and lets stderr lines reach
            // FindBlocker too.
            string output = (await stdoutTask) + (await stderrTask);
            string all = output.Trim();

            // Blocker messages are checked before the exit code. A live database or a denied
            // permission therefore reports Inconclusive, even when prorest exits non-zero, and the
            // archive is not marked Failed.
            string? blocker = FindBlocker(all);
            if (blocker is not null)
                return new VerifyResult(VerifyState.Inconclusive, blocker);

            return process.ExitCode == 0
                ? new VerifyResult(VerifyState.Verified, "")
                : new VerifyResult(VerifyState.Failed, FirstLine(all, process.ExitCode));
        }
        catch (Exception ex)
        {
            // Failing to start or run prorest says nothing about the archive, so it is reported as
            // Inconclusive and not as Failed.
            return new VerifyResult(VerifyState.Inconclusive, ex.Message);
        }
    }

    /// <summary>
    /// Offline backup: stop the running brokers → copy the database files → restart
    /// the brokers that were running before.
    /// </summary>
    public async Task<BackupJob> RunOfflineBackupAsync(
        string[]? databaseNames = null,
        string? destinationPath = null)
    {
        var job = new BackupJob
        {
            Type = BackupType.Offline,
            DatabaseNames = databaseNames ?? _cluster.Databases.Keys.ToArray(),
            DestinationPath = destinationPath ?? _env.BackupPath,
            StartedAt = DateTime.UtcNow
        };

        var results = new List<BackupDatabaseResult>();
        string backupDir = job.DestinationPath;

        if (!Directory.Exists(backupDir))
            Directory.CreateDirectory(backupDir);

        // Remember which brokers (Progress and/or SQL) were running before we touch
        // anything, so they can be restarted afterward.
        var wasRunning = new Dictionary<string, HashSet<BrokerType>>(StringComparer.OrdinalIgnoreCase);

        if (_procMgr != null)
        {
            // The port status is sampled once, before anything is stopped. Only brokers whose
            // ports were open are recorded, so the restart at the end restarts exactly these and
            // leaves already-stopped databases stopped.
            var portStatuses = await _procMgr.GetAllPortStatusAsync();

            foreach (var dbName in job.DatabaseNames)
            {
                var running = portStatuses
                    .Where(p => p.IsOpen && string.Equals(p.DatabaseName, dbName, StringComparison.OrdinalIgnoreCase))
                    .Select(p => p.BrokerType)
                    .ToHashSet();
                if (running.Count > 0)
                    wasRunning[dbName] = running;
            }

            // Stop all brokers for each database (Progress AND SQL if either is up)
            _logger.LogInformation("Stopping the running databases for offline backup...");
            foreach (var (dbName, types) in wasRunning)
            {
                foreach (var type in types)
                {
                    var stopResult = await _procMgr.StopAsync(dbName, type);
                    if (!stopResult.Success)
                        _logger.LogWarning("Could not stop {Db} {Broker}: {Error} — the copy may fail",
                            dbName, type, stopResult.ErrorMessage);
                }
            }

            // Give the brokers time to shut down cleanly
            if (wasRunning.Count > 0)
                await Task.Delay(5000);

            // Databases that were NOT running stay stopped.
            foreach (var dbName in job.DatabaseNames.Where(d => !wasRunning.ContainsKey(d)))
                _logger.LogInformation("{Db} was already stopped — left stopped after the copy", dbName);
        }

        foreach (var dbName in job.DatabaseNames)
        {
            if (_cluster.Databases.GetValueOrDefault(dbName) is null)
            {
                results.Add(new() { DatabaseName = dbName, Succeeded = false,
                    ErrorMessage = $"Unknown database: {dbName}" });
                continue;
            }

            try
            {
                string dbDir = Path.Combine(backupDir, dbName);
                Directory.CreateDirectory(dbDir);

                _logger.LogInformation("Offline cold copy: {Db}.* → {Dst}", dbName, dbDir);

                var files = new StructureService(Microsoft.Extensions.Logging.Abstractions.NullLogger<StructureService>.Instance, _env, _cluster)
                    .ResolveDatabaseFiles(dbName);

                // Not every extent lives under the data path; report the ones that don't.
                var outsideDirs = files
                    .Select(f => Path.GetDirectoryName(f) ?? "")
                    .Where(d => !string.Equals(
                        d.TrimEnd('\\', '/'),
                        _env.DbDataPath.TrimEnd('\\', '/'),
                        StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (outsideDirs.Count > 0)
                    _logger.LogInformation("{Db}: including extents from outside the data path: {Dirs}",
                        dbName, string.Join(", ", outsideDirs));

                long totalBytes = 0;
                foreach (string src in files)
                {
                    string dst = Path.Combine(dbDir, Path.GetFileName(src));
                    // Files are flattened into one folder by file name. Extents from different
                    // directories that share a file name overwrite one another, and an existing
                    // copy from an earlier run is replaced.
                    await Task.Run(() => File.Copy(src, dst, overwrite: true));
                    totalBytes += new FileInfo(dst).Length;
                }

                // The marker is written only when at least one file was copied with non-zero total
                // size. This matches the success condition below, so a failed copy leaves no
                // marked folder.
                if (files.Count > 0 && totalBytes > 0)
                    BackupFolder.WriteMarker(dbDir, DateTime.UtcNow);

                if (files.Count == 0 || totalBytes == 0)
                {
                    results.Add(new() { DatabaseName = dbName, Succeeded = false,
                        ErrorMessage = $"No database files found to copy at {_cluster.DbPathFor(dbName, _env.DbDataPath)}.*" });
                }
                else
                {
                    results.Add(new()
                    {
                        DatabaseName = dbName,
                        BackupFilePath = dbDir,
                        SizeBytes = totalBytes,
                        Succeeded = true
                    });

                    _logger.LogInformation("Cold copy complete: {Db} → {Dst} ({Count} files, {Size} bytes)",
                        dbName, dbDir, files.Count, totalBytes);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Offline backup failed for {Db}", dbName);
                results.Add(new() { DatabaseName = dbName, Succeeded = false, ErrorMessage = ex.Message });
            }
        }

        // Restart brokers — same ones we stopped, no more no less
        if (_procMgr != null)
        {
            _logger.LogInformation("Restarting the databases that were running before the copy...");
            foreach (var dbName in job.DatabaseNames)
            {
                if (!wasRunning.TryGetValue(dbName, out var types))
                    continue;

                if (types.Contains(BrokerType.FourGL))
                {
                    var progressStart = await _procMgr.StartPrimaryAsync(dbName);
                    if (!progressStart.Success && !progressStart.AlreadyRunning)
                        _logger.LogError("Failed to restart {Db} primary after the copy: {Error}", dbName, progressStart.ErrorMessage);
                }

                if (types.Contains(BrokerType.SQL))
                {
                    // When both brokers were running, Progress is started first. The pause gives
                    // it time before the SQL broker starts.
                    await Task.Delay(1000); // Give the Progress broker a moment before SQL
                    var sqlStart = await _procMgr.StartSqlAsync(dbName);
                    if (!sqlStart.Success && !sqlStart.AlreadyRunning)
                        _logger.LogError("Failed to restart {Db} SQL after the copy: {Error}", dbName, sqlStart.ErrorMessage);
                }
            }
        }

        job.DatabaseResults = results.ToArray();
        job.CompletedAt = DateTime.UtcNow;
        job.Succeeded = results.All(r => r.Succeeded);
        // Unlike the online backup, the size is summed even when some databases failed. It counts
        // only the successful copies.
        job.SizeBytes = results.Sum(r => r.SizeBytes ?? 0);
        return job;
    }

    /// <summary>
    /// Restore a database from backup. The database is stopped first and its brokers
    /// are started again afterwards.
    /// </summary>
    public async Task<bool> RestoreAsync(string dbName, string backupFilePath)
    {
        if (_cluster.Databases.GetValueOrDefault(dbName) is null)
        {
            _logger.LogError("Unknown database: {Db}", dbName);
            return false;
        }

        string targetDb = _cluster.DbPathFor(dbName, _env.DbDataPath);

        if (_procMgr is not null)
            await _procMgr.StopAsync(dbName);

        // The 3-second pause runs even without a process manager, when nothing was stopped. The
        // result of the stop is not checked.
        await Task.Delay(3000);

        try
        {
            // The path's extension decides the restore method. A ".bkp" path goes to prorest
            // whether or not the file exists. Any other path must be an existing directory, which
            // goes to procopy.
            if (backupFilePath.EndsWith(".bkp", StringComparison.OrdinalIgnoreCase))
            {
                // Single-volume probkup archive → prorest
                if (!OeExec.Exists(_env, "prorest"))
                {
                    _logger.LogError("prorest (.exe/.bat) not found at {Path}", _env.BinPath);
                    return false;
                }

                _logger.LogInformation("Restoring {Db} from {Bkp}", dbName, backupFilePath);

                var (exit, output, error) = await OeExec.RunAsync(
                    _env, "prorest",
                    $"\"{targetDb}\" \"{backupFilePath}\"",
                    TimeSpan.FromMinutes(60),
                    stdin: "y\ny\n");

                if (exit != 0)
                {
                    _logger.LogError("prorest failed (exit {Code}): {Err}", exit, error);
                    return false;
                }
            }
            else if (Directory.Exists(backupFilePath))
            {
                // Cold-copy directory → procopy
                var (exit, output, error) = await OeExec.RunAsync(
                    _env, "procopy",
                    $"\"{Path.Combine(backupFilePath, Path.GetFileName(targetDb))}\" \"{targetDb}\"",
                    TimeSpan.FromMinutes(30),
                    stdin: "y\ny\n");

                if (exit != 0)
                {
                    _logger.LogError("procopy restore failed (exit {Code}): {Err}", exit, error);
                    return false;
                }
            }
            else
            {
                _logger.LogError("Backup file not found: {Path}", backupFilePath);
                return false;
            }

            _logger.LogInformation("Restore complete for {Db}", dbName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Restore failed for {Db}", dbName);
            return false;
        }
        finally
        {
            // Restart brokers if we have a process manager
            if (_procMgr is not null)
            {
                // Runs whether the restore succeeded, failed or threw, so a stopped database is
                // always brought back up. Unlike the offline backup, the primary and (where one is
                // configured) the SQL broker are started even if only one was running before; the
                // start results are not checked.
                await _procMgr.StartPrimaryAsync(dbName);
                await Task.Delay(2000);
                if (_cluster.Databases.GetValueOrDefault(dbName)?.SqlBrokerConfig is not null)
                {
                    await _procMgr.StartSqlAsync(dbName);
                }
            }
        }
    }
}
