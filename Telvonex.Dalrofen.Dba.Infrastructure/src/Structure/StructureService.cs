using System.Diagnostics;
using Telvonex.Dalrofen.Dba.Core.Models;
using Microsoft.Extensions.Logging;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Structure;

/// <summary>
/// Manages structure (.st) files for Dalrofen databases: inspect → detect drift → snapshot → repair,
/// plus refresh of "known good" snapshots and relocation of stray extents through
/// <c>prostrct</c>.
/// <para>
/// Snapshots live in <c>&lt;DbShare&gt;\structure\&lt;db&gt;.st</c>.
/// </para>
/// </summary>
public class StructureService
{
    private readonly ILogger<StructureService> _logger;
    private readonly DalrofenEnvironment _env;
    private readonly DatabaseCluster _cluster;

    public StructureService(ILogger<StructureService> logger, DalrofenEnvironment env, DatabaseCluster cluster)
    {
        _logger = logger;
        _env = env;
        _cluster = cluster;
    }

    /// <summary>Shared snapshot folder – a '\structure' subfolder of the DB share, so it's
    /// found wherever DbDataPath is pointed.</summary>
    public string SnapshotDir => Path.Combine(_env.DbDataPath, "structure");

    /// <summary>Path of the live .st for a database — the cluster knows the data-volume override.</summary>
    public string StPath(string db) => _cluster.DbPathFor(db, _env.DbDataPath) + ".st";

    /// <summary>Data directory holding the database files, as the cluster resolves it.</summary>
    public string DataDirFor(string db) => _cluster.DataDirFor(db, _env.DbDataPath);

    /// <summary>
    /// Databases are listed in the cluster's startup order, so InspectAll reports them in that
    /// order.
    /// </summary>
    public IEnumerable<string> Databases => _cluster.StartupOrder().Select(d => d.Name);

    // ============================================================================
    // INSPECT
    // ============================================================================

    public StructureStatus Inspect(string db)
    {
        var status = new StructureStatus { DatabaseName = db, StPath = StPath(db) };
        status.StExists = File.Exists(status.StPath);
        if (!status.StExists)
            return status;

        var file = StructureFileParser.Parse(status.StPath);
        status.Extents = file.Extents;

        // Count data extents that really exist on disk (directory-only refs have no file)
        // and flag the ones living outside the database's own data directory.
        var dbDir = DataDirFor(db).TrimEnd('\\', '/');
        foreach (var extent in file.Extents)
        {
            if (!extent.IsDirectoryOnly)
            {
                // The size of each file extent that exists is summed. Missing ones are listed by
                // path instead, and directory-only entries take part in neither.
                if (File.Exists(extent.Path))
                    status.TotalBytes += new FileInfo(extent.Path).Length;
                else
                    status.MissingExtents.Add(extent.Path);
            }

            // A directory-only entry is itself the directory, while a file extent uses its parent
            // folder. A null parent becomes "" and is skipped below.
            var dir = (extent.IsDirectoryOnly ? extent.Path : Path.GetDirectoryName(extent.Path) ?? "")
                .TrimEnd('\\', '/');
            if (!string.IsNullOrWhiteSpace(dir)
                && !string.Equals(dir, dbDir, StringComparison.OrdinalIgnoreCase)
                && !status.OffPathDirectories.Contains(dir, StringComparer.OrdinalIgnoreCase))
            {
                status.OffPathDirectories.Add(dir);
            }
        }

        // Compare against the snapshot.
        var snapshot = Path.Combine(SnapshotDir, db + ".st");
        status.HasSnapshot = File.Exists(snapshot);
        if (status.HasSnapshot)
            status.SnapshotDiffers = !FilesEqual(snapshot, status.StPath);

        return status;
    }

    public List<StructureStatus> InspectAll() => Databases.Select(Inspect).ToList();

    /// <summary>
    /// The full set of files that make up a database (primary, live .st, every extent path the
    /// .st references, plus any other <c>&lt;db&gt;.*</c> in the data directory) — for backup
    /// and for relocating. Excludes .lg/.lk transient files.
    /// </summary>
    public List<string> ResolveDatabaseFiles(string db)
    {
        var set = new List<string>();
        var primary = _cluster.DbPathFor(db, _env.DbDataPath) + ".db";
        if (File.Exists(primary)) set.Add(primary);

        var st = StPath(db);
        if (File.Exists(st))
        {
            set.Add(st);
            foreach (var extent in StructureFileParser.Parse(st).Extents)
                if (!extent.IsDirectoryOnly && File.Exists(extent.Path)) set.Add(extent.Path);
        }

        var dataDir = DataDirFor(db);
        if (Directory.Exists(dataDir))
        {
            // The pattern "<db>.*" picks up everything sharing the database name, such as .db,
            // .st, .b1 and .d1, but leaves out .lg and .lk.
            foreach (var f in Directory.GetFiles(dataDir, db + ".*"))
                if (!f.EndsWith(".lg", StringComparison.OrdinalIgnoreCase)
                    && !f.EndsWith(".lk", StringComparison.OrdinalIgnoreCase))
                {
                    set.Add(f);
                }
        }

        // The same file can be added several times: as the primary, by the .st, and by the
        // directory scan. Duplicates are removed ignoring case, and the first occurrence wins.
        return set.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    // ============================================================================
    // CAPTURE
    // ============================================================================

    public List<StructureOperationResult> Capture(IEnumerable<string> dbs)
    {
        var results = new List<StructureOperationResult>();
        // Created once up front, so every copy below has a target folder even when the share has
        // none yet.
        Directory.CreateDirectory(SnapshotDir);

        foreach (var db in dbs)
        {
            var src = StPath(db);
            var result = new StructureOperationResult { DatabaseName = db };

            if (!File.Exists(src))
            {
                result.Detail = "no .st at " + src;
                results.Add(result);
                continue;
            }

            try
            {
                // A failed copy is recorded for that database only, and the loop goes on with the
                // others.
                File.Copy(src, Path.Combine(SnapshotDir, db + ".st"), overwrite: true);
                result.Success = true;
                result.Detail = "snapshot updated";
            }
            catch (Exception ex)
            {
                result.Detail = ex.Message;
            }

            results.Add(result);
        }

        return results;
    }

    // ============================================================================
    // REPAIR
    // ============================================================================

    /// <summary>
    /// Restores the snapshot .st then runs prostrct repair. Databases without a snapshot
    /// are repaired against their current .st (nothing to restore).
    /// </summary>
    public async Task<List<StructureOperationResult>> RepairAsync(IEnumerable<string> dbs)
    {
        var results = new List<StructureOperationResult>();

        foreach (var db in dbs)
        {
            var result = new StructureOperationResult { DatabaseName = db };
            var snapshot = Path.Combine(SnapshotDir, db + ".st");

            try
            {
                // The snapshot overwrites the live .st before repair, so any extent added since
                // the last capture is dropped from the structure.
                if (File.Exists(snapshot))
                    File.Copy(snapshot, StPath(db), overwrite: true);
                else
                    _logger.LogWarning("{Db}: no snapshot .st; repairing against the live one", db);

                var (ok, detail) = await RunProstrctRepairAsync(db);
                result.Success = ok;
                // File.Exists is checked again here rather than reused. If the snapshot appears or
                // vanishes during the repair, the message can differ from what was actually
                // restored.
                result.Detail = ok
                    ? (File.Exists(snapshot) ? "structure restored + repaired" : "repaired (no snapshot to restore)")
                    : detail;
            }
            catch (Exception ex)
            {
                result.Detail = ex.Message;
            }

            results.Add(result);
        }

        return results;
    }

    // ============================================================================
    // RELOCATE
    // ============================================================================

    /// <summary>
    /// Rewrites the .st's extent paths from <paramref name="oldDirectory"/> to
    /// <paramref name="newDirectory"/>, writes it into the new directory and runs
    /// <c>prostrct repair</c> there. The snapshot is NOT refreshed.
    /// </summary>
    public async Task<StructureOperationResult> RelocateAsync(string db, string newDirectory, string oldDirectory)
    {
        var result = new StructureOperationResult { DatabaseName = db };
        var st = StPath(db);
        if (!File.Exists(st))
        {
            result.Detail = "no .st at " + st;
            return result;
        }

        try
        {
            var (text, changed) = StructureFileParser.Rewrite(StructureFileParser.Parse(st), newDirectory, oldDirectory);
            // If no extent path starts with oldDirectory, nothing is written and prostrct is not
            // run, yet the result still reports success.
            if (changed == 0)
            {
                result.Success = true;
                result.Detail = "already pointing at the target directory";
                return result;
            }

            Directory.CreateDirectory(newDirectory);
            // The rewritten .st goes into the new directory only. The live .st at StPath and the
            // snapshot keep the old paths.
            await File.WriteAllTextAsync(Path.Combine(newDirectory, db + ".st"), text);
            var (ok, detail) = await RunProstrctRepairAsync(db, newDirectory);
            result.Success = ok;
            result.Detail = ok ? $"{changed} extent path(s) rewritten + repaired" : detail;
        }
        catch (Exception ex)
        {
            result.Detail = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Dry-run of <see cref="RelocateAsync"/>: the rewritten .st text plus how many extent
    /// paths it would change, without touching anything (no file written, no prostrct run).
    /// </summary>
    public (string StContent, int ExtentsChanged, string? Error) PreviewRelocate(
        string db, string newDirectory, string oldDirectory)
    {
        var st = StPath(db);
        if (!File.Exists(st)) return ("", 0, "no .st at " + st);
        try
        {
            var (text, changed) = StructureFileParser.Rewrite(StructureFileParser.Parse(st), newDirectory, oldDirectory);
            return (text, changed, null);
        }
        catch (Exception ex) { return ("", 0, ex.Message); }
    }

    // ============================================================================
    // EXTEND (in place)
    // ============================================================================

    /// <summary>
    /// Plans a new extent: reads the target area's block size from the LIVE database
    /// (<c>prostrct list</c>), then delegates to <see cref="ExtentPlanner.Plan"/> with that
    /// size so the size/limit pre-flight and the generated ADD .st agree with it.
    /// </summary>
    public async Task<(ExtentPlan? Plan, string? Error)> PlanExtendAsync(
        string db, string? area, long? sizeBlocks, bool variable, string? directory)
    {
        var st = StPath(db);
        if (!File.Exists(st))
            return (null, "no .st at " + st);

        Telvonex.Dalrofen.Dba.Core.Models.StructureFile file;
        try { file = StructureFileParser.Parse(st); }
        catch (Exception ex) { return (null, ex.Message); }

        // First pass without the area's block size → we learn which area would be picked.
        var (first, error) = ExtentPlanner.Plan(file, area, sizeBlocks, variable, directory,
            null, File.Exists);
        if (first == null) return (null, error);

        var blockSizes = await GetAreaBlockSizesAsync(db);
        if (!blockSizes.TryGetValue(first.AreaName, out var blockSize))
            return (first, null); // live size unknown — fall back to what the file showed

        // Second pass with the measured size.
        return ExtentPlanner.Plan(file, area, sizeBlocks, variable, directory,
            blockSize, File.Exists);
    }

    /// <summary>
    /// Block size per area name as <c>prostrct list</c> reports it. Case-insensitive dictionary;
    /// empty when prostrct fails.
    /// </summary>
    public async Task<Dictionary<string, int>> GetAreaBlockSizesAsync(string db)
    {
        // prostrct takes the database path without an extension. It runs from the database's data
        // directory, so relative extent paths resolve there. prostrct list writes the structure to
        // the file it is given, else over the live .st, so it gets a throwaway file here.
        var listSt = Path.Combine(Path.GetTempPath(), $"dalrofen_list_{db}_{Guid.NewGuid():N}.st");
        var (ok, _, output) = await RunProstrctAsync($"list \"{_cluster.DbPathFor(db, _env.DbDataPath)}\" \"{listSt}\"",
            DataDirFor(db), TimeSpan.FromSeconds(45));
        File.Delete(listSt);
        // Output is split on '\n' only, so lines may still end in '\r'. Any failure yields an
        // empty case-insensitive map, and the caller then falls back to the first-pass plan.
        return ok ? ExtentPlanner.ParseBlockSizes(output.Split('\n')) : new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Adds the planned extent in place: writes the generated ADD .st to a temp file and runs
    /// <c>prostrct add/addonline &lt;db&gt; &lt;addfile&gt;</c>; with <paramref name="online"/>
    /// the DB keeps running.
    /// <para>
    /// After the add, <c>prostrct list</c> is run to regenerate the .st, and the snapshot is
    /// refreshed when it was current — otherwise the next <see cref="RepairAsync"/> would
    /// rewrite it WITHOUT the new extent.
    /// </para>
    /// </summary>
    public async Task<StructureOperationResult> ExtendAsync(string db, ExtentPlan plan, bool online)
    {
        var result = new StructureOperationResult { DatabaseName = db };
        var before = Inspect(db);
        // This has to be decided before the add. Once the add regenerates the live .st it no
        // longer matches the snapshot, and a current snapshot would then look stale.
        var snapshotWasCurrent = before.HasSnapshot && !before.SnapshotDiffers;

        // A fresh GUID per call keeps concurrent extends of the same database from sharing an add
        // file. The finally block always deletes it, even on failure.
        var addSt = Path.Combine(Path.GetTempPath(), $"dalrofen_ext_{db}_{Guid.NewGuid():N}.st");
        try
        {
            // The extent's directory must exist before prostrct adds the file. The ! assumes
            // ExtentPath always has a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(plan.ExtentPath)!);
            await File.WriteAllTextAsync(addSt, plan.AddStContent);

            var verb = online ? "addonline" : "add";
            var dbPath = _cluster.DbPathFor(db, _env.DbDataPath);
            var (ok, code, output) = await RunProstrctAsync(
                $"{verb} \"{dbPath}\" \"{addSt}\"", DataDirFor(db),
                TimeSpan.FromMinutes(30));

            if (!ok) { result.Detail = output; return result; }

            _logger.LogInformation("prostrct {Verb} {Db} exited {Code}: {Output}", verb, db, code, output);
            // A zero exit code is not taken as success on its own. Any "FAILED" or "error" in the
            // output, in any case, counts as failure. This means a harmless line such as "0
            // errors" would also fail the add.
            if (code != 0 || output.Contains("FAILED", StringComparison.OrdinalIgnoreCase)
                          || output.Contains("error", StringComparison.OrdinalIgnoreCase))
            {
                result.Detail = "prostrct " + verb + " failed: " + FirstLine(output);
                return result;
            }

            // Regenerate the live .st from the database.
            var (regenOk, _, regenOut) = await RunProstrctAsync($"list \"{dbPath}\"",
                DataDirFor(db), TimeSpan.FromSeconds(60));
            var detail = $"added {Path.GetFileName(plan.ExtentPath)} to '{plan.AreaName}'";
            if (!regenOk) detail += "; could not regenerate the .st (" + FirstLine(regenOut) + ")";

            // Keep the snapshot in step so repair keeps this extent.
            if (snapshotWasCurrent)
            {
                // Copies the live .st over the snapshot. This keeps the new extent only if the
                // list step above did rewrite the live .st. When regenOk is false the copy may
                // still be the old file, and the result of this capture is not checked.
                Capture(new[] { db });
                detail += "; snapshot refreshed";
            }
            else if (before.HasSnapshot)
            {
                detail += "; the snapshot .st already differed and was NOT refreshed — "
                       + "'structure repair' would drop this extent, so run 'structure capture'";
            }
            else
            {
                detail += "; no snapshot exists — run 'structure capture'";
            }

            result.Success = true;
            result.Detail = detail;
        }
        catch (Exception ex)
        {
            result.Detail = ex.Message;
        }
        finally
        {
            try { if (File.Exists(addSt)) File.Delete(addSt); } catch { }
        }

        return result;
    }

    /// <summary>
    /// Runs <c>prostrct repair &lt;path-without-extension&gt;</c>. With <paramref name="directory"/>
    /// repairs the copy in that directory (prostrct runs FROM that directory);
    /// without it repairs the live database.
    /// </summary>
    private async Task<(bool Success, string Detail)> RunProstrctRepairAsync(string db, string? directory = null)
    {
        // When a directory is given, the repair targets the copy written there, named after the
        // database, instead of the cluster's live path.
        var dbArg = directory != null
            ? Path.Combine(directory, db)
            : _cluster.DbPathFor(db, _env.DbDataPath);
        var (ok, code, output) = await RunProstrctAsync(
            $"repair \"{dbArg}\"", directory ?? DataDirFor(db), TimeSpan.FromSeconds(120));

        if (!ok)
            return (false, output);

        _logger.LogInformation("prostrct repair {Db} exited {Code}: {Output}", db, code, output);

        // Don't trust the exit code alone.
        if (output.Contains("not found", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("cannot", StringComparison.OrdinalIgnoreCase) ||
            output.Contains("error", StringComparison.OrdinalIgnoreCase))
        {
            return (false, FirstLine(output));
        }

        return code == 0 ? (true, FirstLine(output)) : (false, $"prostrct exited {code}: {FirstLine(output)}");
    }

    // ============================================================================
    // HELPERS
    // ============================================================================

    /// <summary>Runs prostrct.exe (or .bat fallback) and returns the exit code + combined output.</summary>
    private async Task<(bool Success, int Exit, string Output)> RunProstrctAsync(
        string arguments, string workingDirectory, TimeSpan timeout)
    {
        var exe = Path.Combine(_env.BinPath, "prostrct.exe");
        // prostrct.exe is preferred, and prostrct.bat in the same bin folder is the fallback. If
        // neither exists, a failure is returned without starting anything.
        if (!File.Exists(exe))
        {
            var bat = Path.Combine(_env.BinPath, "prostrct.bat");
            if (File.Exists(bat)) exe = bat; else return (false, -1, "prostrct not found in " + _env.BinPath);
        }

        var psi = new ProcessStartInfo(exe, arguments)
        {
            RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true,
            WorkingDirectory = workingDirectory
        };

        try
        {
            using var process = Process.Start(psi);
            if (process == null) return (false, -1, "could not start prostrct");

            // The reads are started here and awaited only after exit, so prostrct can keep writing
            // while this method waits on it.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            using var cts = new CancellationTokenSource(timeout);
            await process.WaitForExitAsync(cts.Token);

            // Both streams are read from the start, before waiting, so a full pipe buffer cannot
            // stall prostrct. On timeout the wait throws and the catch returns failure, but the
            // process itself is not killed here. The combined text puts stdout first and stderr
            // after it, with no separator.
            return (true, process.ExitCode, (await stdout + await stderr).Trim());
        }
        catch (Exception ex)
        {
            return (false, -1, ex.Message);
        }
    }

    private static string FirstLine(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        // Returns the first line that isn't blank, trimmed and cut to 200 characters. For example,
        // "\n  boom \r\nx" gives "boom".
        var line = s.Split('\n').FirstOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "";
        return line.Length > 200 ? line[..200] : line;
    }

    /// <summary>Case-insensitive text compare with CRLF normalisation and trailing-whitespace trim.</summary>
    private static bool FilesEqual(string a, string b)
    {
        try
        {
            // Line endings are normalised and trailing whitespace trimmed, so a CRLF/LF difference
            // or a final newline is not treated as drift. Case is ignored as well, so a change in
            // path case is not drift either.
            var ta = File.ReadAllText(a).Replace("\r\n", "\n").TrimEnd();
            var tb = File.ReadAllText(b).Replace("\r\n", "\n").TrimEnd();
            return string.Equals(ta, tb, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
