using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>
/// Applies a <c>.df</c> through <c>prodict/load_df.p</c> and reads the
/// error report it leaves behind. That report tells an object that failed to
/// load apart from a load that did not run.
///
/// <para>
/// Without single-user mode the load takes shared schema locks, and OpenEdge
/// withholds the exclusive schema lock while any other session has touched the
/// schema. Another user of the same database can therefore stall it until it
/// times out.
/// </para>
/// </summary>
public static class DfLoader
{
  /// <param name="dfPath">Path to the <c>.df</c>.</param>
  /// <param name="singleUser">Run the load session in single-user mode. This
  /// also doubles the time the load is given before it counts as timed out.</param>
  public static async Task<Result> LoadAsync(
    OpenEdgeTarget target,
    string dfPath,
    bool singleUser = false,
    CancellationToken ct = default)
  {
    string source = Path.GetFullPath(dfPath);
    if (!File.Exists(source))
    {
      // No session was started, so there is no error report path, no output and no blocking error
      // to return.
      return new Result(false, source + " does not exist", Array.Empty<LoadDfErrorReport.Entry>(), Array.Empty<LoadDfErrorReport.Entry>(),
        null, null, string.Empty);
    }

    // The directory is keyed by database name, so loads into different databases never share a .e
    // file; two loads into the same database would share one.
    string loadDir = Path.Combine(Path.GetTempPath(), "telvonex-dalrofen-schema", "load", target.DatabaseName);
    Directory.CreateDirectory(loadDir);

    // load_df.p writes its object-level error report to <dbname>.e in the
    // working directory. That is the file to read, not a sink to discard.
    // It is cleared first so a previous run's report is never read as this
    // run's.
    string errorPath = Path.Combine(loadDir, target.DatabaseName + ".e");
    // A failed delete is ignored. If a stale report survives, it is read as this run's report.
    try { if (File.Exists(errorPath)) File.Delete(errorPath); } catch { /* best effort */ }

    // A single-user load runs longer, so it gets a longer window.
    var run = await ProgresSession.RunAsync(target,
      "RUN prodict/load_df.p (INPUT SESSION:PARAMETER).\nQUIT.\n",
      param: source,
      workingDirectory: loadDir,
      timeout: TimeSpan.FromSeconds(singleUser ? 120 : 60),
      singleUser: singleUser,
      ct: ct);

    if (run.TimedOut)
    {
      // The likely cause differs between single-user and multi-user mode;
      // TimeoutDetail explains which applies.
      string detail = TimeoutDetail(target.DatabaseName, run, singleUser);
      return new Result(false, detail, Array.Empty<LoadDfErrorReport.Entry>(), Array.Empty<LoadDfErrorReport.Entry>(), detail, errorPath, run.Output);
    }

    // The blocking error is checked before the report is read, so a session that never started the
    // load is not judged by an empty or absent .e.
    string blocking = run.BlockingError;
    if (blocking != null)
    {
      // The session reported an error that stopped the load as a whole.
      // It carries no per-object detail and is not parsed as a load report.
      return new Result(false, blocking, Array.Empty<LoadDfErrorReport.Entry>(), Array.Empty<LoadDfErrorReport.Entry>(), blocking, errorPath, run.Output);
    }

    // The .e is the authoritative signal: a clean exit code alone is not
    // certainty, so the report is read before the exit code is trusted.
    LoadDfErrorReport.Result report = LoadDfErrorReport.FromFile(errorPath);
    // A report that cannot be read fails the result rather than passing on exit code alone, since
    // a missing or unreadable .e gives no proof of what was loaded.
    if (report.ReadError is string readError)
    {
      return new Result(false, "could not verify load result — " + readError, Array.Empty<LoadDfErrorReport.Entry>(), Array.Empty<LoadDfErrorReport.Entry>(),
        null, errorPath, run.Output);
    }

    // Rejections are checked before the exit code, so objects the report names as rejected are
    // returned even when the session also exited non-zero.
    if (report.Real.Count > 0)
    {
      return new Result(false, $"{report.Real.Count} object(s) rejected by load_df",
        report.AlreadyExists, report.Real, null, errorPath, run.Output);
    }

    // A non-zero exit with an empty rejection list still fails, but the already-present entries
    // read from the report are kept for the caller.
    if (run.ExitCode != 0)
    {
      return new Result(false, "load_df did not complete (check credentials / broker)", report.AlreadyExists, Array.Empty<LoadDfErrorReport.Entry>(), null, errorPath, run.Output);
    }

    // Objects the report lists as already existing are reported as present,
    // so "loaded" is not claimed over a schema that already had them.
    string outcome = report.AlreadyExists.Count > 0
      ? $"{report.AlreadyExists.Count} already present"
      : "loaded";
    return new Result(true, outcome,
      report.AlreadyExists, Array.Empty<LoadDfErrorReport.Entry>(), null, errorPath, run.Output);
  }

  /// <summary>
  /// Explains a <c>load_df</c> timeout.
  ///
  /// <para>
  /// <c>singleUser</c> selects the explanation. In multi-user mode the usual
  /// cause is another session holding the schema lock; in single-user mode no
  /// other session can hold it.
  /// </para>
  /// </summary>
  internal static string TimeoutDetail(string databaseName, ProgresSession.Outcome run, bool singleUser)
  {
    // Multi-user is the default mode, so this message is the one most operators see on a timeout.
    if (!singleUser)
    {
      return run.TimeoutDetail
        + ". This is almost always a wait for the exclusive schema lock, which OpenEdge withholds while "
        + "any other session on '" + databaseName + "' has run a statement (Telvonex Sync Engine, ODBC tools, "
        + "Dalrofen users). Disconnect them and apply again";
    }

    return run.TimeoutDetail
      + ". Nothing else can hold the schema lock in single-user mode — check the .df for a very large "
      + "change, or the disk";
  }

  /// <summary>
  /// BlockingError is set only for a timeout or a session-level error; RejectFilePath is null only
  /// when the .df was missing.
  /// </summary>
  public sealed record Result(bool Success, string Detail,
    System.Collections.Generic.IReadOnlyList<LoadDfErrorReport.Entry> AlreadyPresent,
    System.Collections.Generic.IReadOnlyList<LoadDfErrorReport.Entry> Rejected,
    string BlockingError,
    string RejectFilePath,
    string RawOutput);
}
