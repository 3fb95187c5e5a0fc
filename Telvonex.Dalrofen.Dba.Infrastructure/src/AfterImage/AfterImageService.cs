using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Infrastructure.Structure;
using Microsoft.Extensions.Logging;

namespace Telvonex.Dalrofen.Dba.Infrastructure.AfterImage;

/// <summary>
/// After-imaging (AI) for the cluster's databases through <c>rfutil -C aimage</c>: reads the
/// extent states, enables AI (<c>prostrct add</c> of <c>a</c> extents, then <c>aimage begin</c>),
/// switches to the next extent (<c>aimage new</c>) and archives full extents (copy, then
/// <c>aimage extent empty</c>).
/// </summary>
public class AfterImageService
{
    private static readonly TimeSpan RfutilTimeout = TimeSpan.FromMinutes(2);

    private readonly ILogger<AfterImageService> _logger;
    private readonly DalrofenEnvironment _env;
    private readonly DatabaseCluster _cluster;

    public AfterImageService(ILogger<AfterImageService> logger, DalrofenEnvironment env, DatabaseCluster cluster)
    {
        _logger = logger;
        _env = env;
        _cluster = cluster;
    }

    /// <summary>The cluster's databases in startup order.</summary>
    public IEnumerable<string> Databases => _cluster.StartupOrder().Select(d => d.Name);

    private string DbPath(string db) => _cluster.DbPathFor(db, _env.DbDataPath);

    /// <summary>
    /// AI state of one database from <c>rfutil &lt;db&gt; -C aimage extent list</c>. Unreachable
    /// (with the error) when the database is unknown or rfutil fails.
    /// </summary>
    public async Task<AfterImageStatus> GetStatusAsync(string db)
    {
        var status = new AfterImageStatus { DatabaseName = db };
        if (_cluster.Databases.GetValueOrDefault(db) is null)
        {
            status.Error = "unknown database: " + db;
            return status;
        }
        if (!OeExec.Exists(_env, "rfutil"))
        {
            status.Error = "rfutil not found in " + _env.BinPath;
            return status;
        }

        try
        {
            var (exit, stdout, stderr) = await OeExec.RunAsync(
                _env, "rfutil", $"\"{DbPath(db)}\" -C aimage extent list", RfutilTimeout);
            if (exit != 0)
            {
                status.Error = $"rfutil exited {exit}: {OeExec.DescribeFailure(stdout, stderr) ?? "no output"}";
                return status;
            }
            status.Reachable = true;
            status.Extents = ParseExtentList(stdout);
            // An explicit "disabled" line wins; without one, a busy extent is the sign AI runs.
            status.Enabled = !stdout.Contains("not enabled", StringComparison.OrdinalIgnoreCase)
                             && !stdout.Contains("disabled", StringComparison.OrdinalIgnoreCase)
                             && (stdout.Contains("enabled", StringComparison.OrdinalIgnoreCase) || status.Busy != null);
        }
        catch (Exception ex)
        {
            status.Error = ex.Message;
        }
        return status;
    }

    /// <summary>AI state of every database, in startup order.</summary>
    public async Task<IReadOnlyList<AfterImageStatus>> GetAllStatusAsync()
    {
        var list = new List<AfterImageStatus>();
        foreach (var db in Databases)
            list.Add(await GetStatusAsync(db));
        return list;
    }

    /// <summary>
    /// Reads the extent blocks of <c>aimage extent list</c>: <c>Extent:</c> starts one, then
    /// <c>Status</c>, <c>Type</c>, <c>Path</c>, <c>Size</c> and <c>Used</c> (KB) and <c>Seqno</c>.
    /// </summary>
    private static List<AiExtent> ParseExtentList(string output)
    {
        var extents = new List<AiExtent>();
        Dictionary<string, string>? current = null;

        void Flush()
        {
            if (current is null || !int.TryParse(current.GetValueOrDefault("extent"), out var n)) return;
            long Num(string key) => long.TryParse(current.GetValueOrDefault(key), out var v) ? v : 0;
            extents.Add(new AiExtent(
                n,
                current.GetValueOrDefault("status") ?? "",
                (current.GetValueOrDefault("type") ?? "").StartsWith("Fixed", StringComparison.OrdinalIgnoreCase),
                current.GetValueOrDefault("path") ?? "",
                Num("size"),
                Num("used"),
                Num("seqno")));
        }

        foreach (var raw in output.Split('\n'))
        {
            var colon = raw.IndexOf(':');
            if (colon <= 0) continue;
            var key = raw[..colon].Trim().ToLowerInvariant();
            var value = raw[(colon + 1)..].Trim();
            if (key == "extent")
            {
                Flush();
                current = new Dictionary<string, string>();
            }
            if (current != null) current[key] = value;
        }
        Flush();
        return extents;
    }

    /// <summary>
    /// Adds <paramref name="count"/> fixed AI extents of <paramref name="size"/> (the .st's 1 KB
    /// units) in <paramref name="dir"/> (default: the database's data directory) with
    /// <c>prostrct add</c>, regenerates the .st, then starts after-imaging with
    /// <c>rfutil -C aimage begin</c>. The brokers must be down.
    /// </summary>
    public async Task<StructureOperationResult> EnableAsync(string db, string? dir, int count, int size)
    {
        var result = new StructureOperationResult { DatabaseName = db };
        var current = await GetStatusAsync(db);
        if (!current.Reachable)
        {
            result.Detail = current.Error ?? "unreadable";
            return result;
        }
        if (current.Enabled)
        {
            result.Success = true;
            result.Detail = "already enabled";
            return result;
        }

        var dbPath = DbPath(db);
        var dataDir = _cluster.DataDirFor(db, _env.DbDataPath);
        var target = string.IsNullOrWhiteSpace(dir) ? dataDir : dir;
        // Extents added earlier but never begun are reused rather than doubled.
        var toAdd = Math.Max(0, count - current.Extents.Count);
        var addSt = Path.Combine(Path.GetTempPath(), $"dalrofen_ai_{db}_{Guid.NewGuid():N}.st");
        try
        {
            if (toAdd > 0)
            {
                Directory.CreateDirectory(target);
                await File.WriteAllLinesAsync(addSt,
                    Enumerable.Range(0, toAdd).Select(_ => $"a \"{target}\" f {size}"));
                var (addExit, addOut, addErr) = await OeExec.RunAsync(
                    _env, "prostrct", $"add \"{dbPath}\" \"{addSt}\"", TimeSpan.FromMinutes(30));
                if (addExit != 0)
                {
                    result.Detail = $"prostrct add failed (exit {addExit}): {OeExec.DescribeFailure(addOut, addErr) ?? "no output"}";
                    return result;
                }
                // Regenerate the live .st so it lists the new extents.
                await OeExec.RunAsync(_env, "prostrct", $"list \"{dbPath}\"", TimeSpan.FromSeconds(60));
            }

            var (exit, stdout, stderr) = await OeExec.RunAsync(
                _env, "rfutil", $"\"{dbPath}\" -C aimage begin", RfutilTimeout);
            if (exit != 0)
            {
                result.Detail = $"aimage begin failed (exit {exit}): {OeExec.DescribeFailure(stdout, stderr) ?? "no output"}";
                return result;
            }

            _logger.LogInformation("After-imaging enabled on {Db} ({Added} extent(s) added)", db, toAdd);
            result.Success = true;
            result.Detail = $"{toAdd} AI extent(s) added in {target}; after-imaging begun";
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

    /// <summary>Switches to the next empty AI extent (<c>rfutil -C aimage new</c>).</summary>
    public async Task<StructureOperationResult> SwitchAsync(string db)
    {
        var result = new StructureOperationResult { DatabaseName = db };
        if (_cluster.Databases.GetValueOrDefault(db) is null)
        {
            result.Detail = "unknown database: " + db;
            return result;
        }
        try
        {
            var (exit, stdout, stderr) = await OeExec.RunAsync(
                _env, "rfutil", $"\"{DbPath(db)}\" -C aimage new", RfutilTimeout);
            result.Success = exit == 0;
            result.Detail = exit == 0
                ? "switched to the next extent"
                : $"aimage new failed (exit {exit}): {OeExec.DescribeFailure(stdout, stderr) ?? "no output"}";
        }
        catch (Exception ex)
        {
            result.Detail = ex.Message;
        }
        return result;
    }

    /// <summary>
    /// Copies every full extent into <paramref name="to"/> (as <c>&lt;file&gt;.&lt;seqno&gt;</c>)
    /// and marks it empty with <c>rfutil -C aimage extent empty</c>. One result per extent; an
    /// extent whose copy fails is not emptied.
    /// </summary>
    public async Task<IReadOnlyList<StructureOperationResult>> ArchiveAsync(string db, string to)
    {
        var results = new List<StructureOperationResult>();
        var status = await GetStatusAsync(db);
        if (!status.Reachable)
        {
            results.Add(new StructureOperationResult { DatabaseName = db, Detail = status.Error ?? "unreadable" });
            return results;
        }

        foreach (var extent in status.AwaitingArchive)
        {
            var r = new StructureOperationResult { DatabaseName = db };
            try
            {
                Directory.CreateDirectory(to);
                var dest = Path.Combine(to, $"{Path.GetFileName(extent.Path)}.{extent.Sequence}");
                File.Copy(extent.Path, dest, overwrite: false);

                var (exit, stdout, stderr) = await OeExec.RunAsync(
                    _env, "rfutil", $"\"{DbPath(db)}\" -C aimage extent empty {extent.Number}", RfutilTimeout);
                r.Success = exit == 0;
                r.Detail = exit == 0
                    ? $"extent {extent.Number} (seq {extent.Sequence}) archived to {dest} and emptied"
                    : $"extent {extent.Number} copied to {dest} but not emptied (exit {exit}): {OeExec.DescribeFailure(stdout, stderr) ?? "no output"}";
            }
            catch (Exception ex)
            {
                r.Detail = $"extent {extent.Number}: {ex.Message}";
            }
            results.Add(r);
        }
        return results;
    }
}
