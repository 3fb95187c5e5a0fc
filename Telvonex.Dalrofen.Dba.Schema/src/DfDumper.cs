
namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>Dumps a Dalrofen database's live schema to a .df file through prodict/dump_df.p - the snapshot
/// and baseline for "what changed since".</summary>
public static class DfDumper
{
    /// <param name="singleUser">Open the database files single-user instead of going through its
    /// broker; possible only while the database is stopped.</param>
    public static async Task<Result> DumpAsync(OpenEdgeTarget target, string outputDfPath, bool singleUser = false, CancellationToken ct = default)
    {
        var full = Path.GetFullPath(outputDfPath);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // A stale file is removed first so that the size check below cannot pass on an earlier
        // dump.
        try { if (File.Exists(full)) File.Delete(full); } catch { /* overwritten below */ }

        const string script = "RUN prodict/dump_df.p (INPUT \"ALL\", INPUT \"" + "full" + "\", INPUT \"\").\nQUIT.\n";
        // ABL escapes with a tilde, so tildes are doubled before quotes are escaped; reversing the
        // order would double the escapes just added.
        var quoted = full.Replace("~", "~~").Replace("\"", "~\"");
        var source = script.Replace("\"full\"", "\"" + quoted + "\"");
        var outcome = await ProgresSession.RunAsync(target, source, timeout: TimeSpan.FromSeconds(120), singleUser: singleUser, ct: ct);

        if (outcome.BlockingError is { } blocking)
            return new Result(false, full, blocking, outcome.Output);
        // The exit code is not checked; a missing or zero-length file is treated as the failed
        // dump.
        if (!File.Exists(full) || new FileInfo(full).Length == 0)
            return new Result(false, full, "dump_df produced no schema file", outcome.Output);
        return new Result(true, full, $"{new FileInfo(full).Length:N0} bytes", outcome.Output);
    }

    public sealed record Result(bool Success, string DfPath, string Detail, string RawOutput);
}
