using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>
/// Identifies the OpenEdge database the writer applies changes to: the Progress installation,
/// the database name, the TCP connection (host / port) and the login.
/// </summary>
public sealed record OpenEdgeTarget(
    string DlcPath,
    string DatabaseName,
    string Host,
    int Port,
    string User,
    string Password,
    string? PhysicalPath = null)
{
    /// <summary>Path to the <c>_progres</c> batch client inside the Progress installation.</summary>
    public string ProgresPath => Path.Combine(DlcPath, "bin", "_progres.exe");

    /// <summary>What to name the database on the command line: its physical <c>.db</c> path when
    /// known, otherwise the logical name.</summary>
    /// <remarks>
    /// The physical path cannot be ambiguous, so it wins whenever the caller knows it.
    /// </remarks>
    public string DbOperand => string.IsNullOrWhiteSpace(PhysicalPath) ? DatabaseName : PhysicalPath!;

    /// <summary>Login arguments; empty when no credentials are supplied (trusted access).</summary>
    public string CredentialArgs => string.IsNullOrWhiteSpace(User) || string.IsNullOrWhiteSpace(Password)
        ? string.Empty
        : $"-U {User} -P {Password}";

    /// <summary>The <c>-db ... -H ... -S ... -N TCP ...</c> connection arguments shared by the
    /// client-facing tools.</summary>
    public string ConnectArgs => $"-db \"{DbOperand}\" -H {Host} -S {Port} -N TCP {CredentialArgs}".TrimEnd();
}

/// <summary>
/// Runs OpenEdge procedures: a <c>.p</c> script executed by the <c>_progres</c> batch client, which
/// connects to the database over TCP or, in single-user mode, opens it exclusively.
/// </summary>
public static class ProgresSession
{
    /// <summary>
    /// Appended by <see cref="Outcome.BlockingError"/> when a broker-host mismatch is the likely cause.
    /// </summary>
    internal const string WrongHostFamilyHint =
        " — the broker is up but was started with the other -H family: a hostname-bound broker refuses loopback clients and a loopback-bound one is reachable only through 127.0.0.1. Connect with the -H the broker was started with";

    /// <summary>
    /// Output fragment of an OpenEdge login that was rejected; matched case-insensitively.
    /// </summary>
    internal const string LoginRejectedMarker = "rejected login";

    /// <summary>
    /// Matches the fragment anywhere in the text and ignores case, so the same test works on a
    /// single line or on the whole output.
    /// </summary>
    internal static bool ContainsLoginRejection(string text) =>
        text.Contains(LoginRejectedMarker, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Writes <paramref name="script"/> to a temp file and runs it with <c>_progres</c> against
    /// the target.
    /// </summary>
    public static async Task<Outcome> RunAsync(
        OpenEdgeTarget target,
        string script,
        string? param = null,
        string? workingDirectory = null,
        TimeSpan? timeout = null,
        bool singleUser = false,
        CancellationToken ct = default)
    {
        // Default scratch under the temp directory, not the repo.
        var workDir = workingDirectory
            ?? Path.Combine(Path.GetTempPath(), "telvonex-dalrofen-schema");
        // Creates the scratch directory if it is missing and does nothing if it already exists, so
        // repeated runs can share it.
        Directory.CreateDirectory(workDir);

        // The GUID gives every run its own script file, so concurrent sessions against the same
        // database never overwrite each other's script.
        var scriptPath = Path.Combine(
            workDir, $"session_{target.DatabaseName}_{Guid.NewGuid():N}.p");
        await File.WriteAllTextAsync(scriptPath, script, ct);
        try
        {
            // Single-user mode opens the database directly with -1 and passes no host, port or
            // network arguments; credentials are still added when both are supplied.
            var conn = singleUser
                ? $"-1 -db \"{target.DbOperand}\" {target.CredentialArgs}".TrimEnd()
                : target.ConnectArgs;
            var argLine = $"{conn} -p \"{scriptPath}\" -b";
            // Embedded double quotes are backslash-escaped so the parameter stays a single quoted
            // argument on the command line.
            if (param is not null) argLine += $" -param \"{param.Replace("\"", "\\\"")}\"";

            var psi = new ProcessStartInfo(target.ProgresPath, argLine)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workDir
            };
            // The client gets DLC pointing at the same installation it was launched from, whatever
            // the parent environment holds.
            psi.Environment["DLC"] = target.DlcPath;

            using var process = Process.Start(psi)
                ?? throw new InvalidOperationException($"Could not start {target.ProgresPath}");

            // Standard output and standard error go into one buffer, so the blocker scan sees both
            // streams in the order the lines arrived.
            var output = new StringBuilder();
            // The two data events can fire on different threads, so every append and every read of
            // the buffer takes this lock.
            var gate = new object();
            process.OutputDataReceived += (_, e) =>
            {
                // A null Data marks the end of that stream, not an empty line.
                if (e.Data is null) return;
                lock (gate) output.AppendLine(e.Data);
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data is null) return;
                lock (gate) output.AppendLine(e.Data);
            };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // The wait ends at the caller's cancellation or at the execution limit, whichever
            // comes first; only the limit is reported as a timeout here.
            var limit = timeout ?? TimeSpan.FromSeconds(60);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The default limit is 60 seconds. Cancellation caused by the caller is rethrown
            // instead of being reported as a timeout.
            cts.CancelAfter(limit);
            try
            {
                await process.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Kill the whole process tree, not just the process: children started by the
                // client would otherwise survive it.
                try { process.Kill(entireProcessTree: true); } catch { /* already gone */ }
                // Waits at most five seconds after the kill so the partial output can settle; a
                // child that will not die does not hang the caller.
                try { process.WaitForExit(5_000); } catch { }
                string partial; lock (gate) partial = output.ToString();
                // Exit code -1 together with TimedOut marks this result, so Completed is false
                // even if a real exit code was never seen.
                return new Outcome(-1, partial, workDir, TimedOut: true, Timeout: limit);
            }
            catch (OperationCanceledException)
            {
                try { process.Kill(entireProcessTree: true); } catch { /* already gone */ }
                throw;
            }
            // Drain the asynchronous output readers: WaitForExitAsync can complete before they
            // are done, and reading the buffer then yields partial output.
            process.WaitForExit();
            // Reads the buffer only after the parameterless WaitForExit, which returns once both
            // redirected streams have reached end of file.
            string text; lock (gate) text = output.ToString();
            return new Outcome(process.ExitCode, text, workDir, TimedOut: false, Timeout: limit);
        }
        finally
        {
            // Deletes the script on success, timeout and exception alike; a failed delete is
            // swallowed so the run's own result or exception is not hidden.
            try { File.Delete(scriptPath); } catch { }
        }
    }

    /// <summary>Output fragments that mean the session could not connect or was refused.</summary>
    private static readonly string[] Blockers =
    {
        "do not have permission",
        "Insufficient access",
        "Password and Userid",
        "wrong version number",
        "in use in multi-user",
        "Could not connect",
        "not allowed to",
        "Connection failed",
        "Unable to connect",
        LoginRejectedMarker
    };

    /// <summary>
    /// The client's transport errors for a broker started with the other <c>-H</c> family; a match
    /// is reported with <see cref="WrongHostFamilyHint"/> appended.
    /// </summary>
    private static readonly string[] WrongHostFamily =
    {
        "Error reading socket",
        "Incomplete write"
    };

    /// <summary>Captured result of a <c>_progres</c> run.</summary>
    /// <param name="TimedOut">
    /// The attempt exceeded its execution limit and was terminated.
    /// </param>
    /// <param name="Timeout">The execution limit the run was given.</param>
    public sealed record Outcome(
        int ExitCode,
        string Output,
        string WorkingDirectory,
        bool TimedOut,
        TimeSpan Timeout = default)
    {
        /// <summary>True when the run exited with code 0 within its limit.</summary>
        public bool Completed => ExitCode == 0 && !TimedOut;

        /// <summary>
        /// Splits on LF and trims each piece, so CRLF output loses its trailing CR. The result is
        /// null when every line is blank.
        /// </summary>
        public string? LastOutputLine => Output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0);

        /// <summary>The sentence a timed-out run reports for itself, with the last output line
        /// when there is one.</summary>
        public string TimeoutDetail
        {
            get
            {
                // N0 rounds to whole seconds with group separators, so a limit of 90.4 s reads
                // "90s".
                var detail = $"_progres was still running after {Timeout.TotalSeconds:N0}s and was stopped";
                var last = LastOutputLine;
                return detail + (last is null ? " (it printed nothing)" : $" (last output: {last})");
            }
        }

        /// <summary>
        /// Returns the first matching line in output order. On the same line, the blocker markers
        /// are checked before the wrong-host markers. Null means nothing was recognized; it does
        /// not prove success.
        /// </summary>
        public string? BlockingError
        {
            get
            {
                // A timeout is a blocking error and describes its own limit.
                if (TimedOut) return TimeoutDetail;
                if (string.IsNullOrWhiteSpace(Output)) return null;
                foreach (var line in Output.Split('\n'))
                {
                    var trimmed = line.Trim();
                    if (trimmed.Length == 0) continue;
                    foreach (var marker in Blockers)
                        if (trimmed.Contains(marker, StringComparison.OrdinalIgnoreCase))
                            return trimmed;
                    foreach (var marker in WrongHostFamily)
                        if (trimmed.Contains(marker, StringComparison.OrdinalIgnoreCase))
                            return trimmed + WrongHostFamilyHint;
                }
                return null;
            }
        }
    }
}
