using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Scheduling;

/// <summary>
/// Manages Windows Task Scheduler entries for dalrofen-dba tasks.
/// Tasks run as SYSTEM unless another account is given, at the highest run level.
/// </summary>
[SupportedOSPlatform("windows")]
public class TaskSchedulerService
{
    private readonly ILogger<TaskSchedulerService> _logger;

    private const string TaskNamePrefix = "Dalrofen DBA";

    /// <summary>
    /// Default account scheduled tasks run as when no <c>runAsUser</c> is
    /// specified.
    /// </summary>
    public const string DefaultRunAs = "SYSTEM";

    /// <summary>
    /// Longest task command line accepted; longer ones are rejected before
    /// the existing task is deleted.
    /// </summary>
    public const int MaxTaskRunLength = 261;

    public TaskSchedulerService(ILogger<TaskSchedulerService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Create a scheduled task.
    /// </summary>
    public async Task<SchedulerResult> CreateTaskAsync(
        string taskName,
        string programPath,
        string arguments,
        string scheduleType,   // onstart, onlogon, daily, weekly, hourly
        string startTime = "02:00",
        string? daysOfWeek = null,
        string? runAsUser = null,
        string? password = null)
    {
        string fullName = TaskNamePrefix + " - " + taskName;
        // Blank or whitespace runAsUser falls back to SYSTEM; any given account is trimmed before
        // use.
        string runAs = string.IsNullOrWhiteSpace(runAsUser) ? DefaultRunAs : runAsUser.Trim();

        // Validate the WHOLE command line before the delete below — a task too
        // long for Task Scheduler must never cost us the task already there.
        string taskRun = $"\"{programPath}\" {arguments}";
        // Measured on the unescaped form; the /tr value passed to schtasks adds escaping, so it is
        // longer than this count.
        if (taskRun.Length > MaxTaskRunLength)
        {
            return new SchedulerResult
            {
                TaskName = fullName,
                Success = false,
                Action = "create",
                Error = $"The task's command line is {taskRun.Length} characters and Task Scheduler "
                      + $"allows {MaxTaskRunLength}. Run dalrofen-dba from a shorter path (the installed "
                      + $"copy under Program Files is), then install again: {programPath}"
            };
        }

        // Remove existing first (delete-then-create on name conflict)
        await RunSchTasksAsync($"/delete /tn {QuoteArgument(fullName)} /f");

        // /f overwrites without prompting, and /rl HIGHEST runs the task elevated whatever the
        // account. onstart and onlogon tasks have no start time, and schtasks refuses /st for them.
        string startSwitch = scheduleType.ToLowerInvariant() is "onstart" or "onlogon" ? "" : $"/st {QuoteArgument(startTime)} ";
        string args = $"/create /tn {QuoteArgument(fullName)} /tr {QuoteTaskRun(programPath, arguments)} " +
                      $"/sc {QuoteArgument(scheduleType)} {startSwitch}/ru {QuoteArgument(runAs)} /rl HIGHEST /f";
        // Only appended when given; SYSTEM needs no password.
        if (!string.IsNullOrEmpty(password))
            args += $" /rp {QuoteArgument(password)}";

        // Weekly tasks need /d + day list, otherwise schtasks rejects with
        // "ERROR: /d (day of week) must be specified for /sc weekly tasks."
        if (scheduleType.Equals("weekly", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(daysOfWeek))
        {
            // Non-weekly schedules ignore daysOfWeek; a weekly schedule with no days is still sent
            // and left for schtasks to reject.
            args += $" /d {QuoteArgument(daysOfWeek)}";
        }

        // The earlier delete's result is ignored, since a missing task makes it fail and that is
        // expected on first install.
        var (success, output) = await RunSchTasksWithOutputAsync(args);
        _logger.LogInformation("Created scheduled task '{Name}': {Result}",
            fullName, success ? "OK" : "FAILED");

        return new SchedulerResult
        {
            TaskName = fullName,
            Success = success,
            Action = "create",
            Error = success ? null : "schtasks said: " + (string.IsNullOrWhiteSpace(output) ? "(nothing)" : output.Trim())
        };
    }

    /// <summary>
    /// Build the <c>/tr</c> value: the quoted program path followed by the
    /// arguments, with inner quotes escaped as <c>\"</c>, all wrapped in one
    /// outer pair of quotes.
    /// </summary>
    public static string QuoteTaskRun(string programPath, string arguments) =>
        $"\"\\\"{programPath}\\\" {arguments.Replace("\"", "\\\"")}\"";

    /// <summary>
    /// Quote a single schtasks argument so embedded quotes and trailing
    /// backslashes cannot end the value early.
    /// </summary>
    internal static string QuoteArgument(string? value)
    {
        var sb = new System.Text.StringBuilder("\"");
        int backslashes = 0;
        // Backslashes are held back until the next character decides whether they precede a quote.
        // Example: a\"b becomes "a\\\"b" — one backslash doubled to two plus one escaping the
        // quote.
        foreach (char c in value ?? string.Empty)
        {
            if (c == '\\') { backslashes++; continue; }
            // A quote after n backslashes emits 2n+1 backslashes, so the backslashes stay literal
            // and the quote stays inside the value.
            if (c == '"') sb.Append('\\', backslashes * 2 + 1).Append('"');
            else sb.Append('\\', backslashes).Append(c);
            backslashes = 0;
        }
        // Trailing backslashes are doubled so they cannot escape the closing quote; C:\dir\
        // becomes "C:\dir\\".
        sb.Append('\\', backslashes * 2).Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// List all dalrofen-dba scheduled tasks.
    /// </summary>
    public async Task<ScheduledTaskQueryResult> ListTasksAsync()
    {
        var tasks = new List<ScheduledTaskInfo>();
        // A failed capture is an explicit Failed result, distinct from a
        // genuine zero-task result. Columns are bound by CSV header name,
        // falling back to an index when the header is not found.
        string? output = await RunSchTasksAndCaptureAsync("/query /fo CSV /v");
        if (output == null)
            return ScheduledTaskQueryResult.Failed("schtasks query failed or timed out — the task list could not be read");
        if (string.IsNullOrWhiteSpace(output))
            return ScheduledTaskQueryResult.Ok(tasks);

        // Splitting on both \r and \n leaves empty pieces for CRLF, which the blank-line check
        // skips.
        var lines = output.Split('\n', '\r');
        string[]? header = null;
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var fields = SplitCsvLine(line);
            // Only the first row naming TaskName becomes the header; later repeated header rows
            // are matched by TaskName and are not task rows unless they contain the prefix.
            if (header == null && fields.Any(f => f.Equals("TaskName", StringComparison.OrdinalIgnoreCase)))
            {
                header = fields;
                continue;
            }
            // The prefix test runs on the raw line, so a task whose other columns contain "Dalrofen
            // DBA" is also listed.
            if (line.Contains(TaskNamePrefix) && fields.Length >= 2)
            {
                string Col(string name, int fallbackIndex)
                {
                    if (header != null)
                    {
                        int i = Array.FindIndex(header, h => h.Equals(name, StringComparison.OrdinalIgnoreCase));
                        if (i >= 0 && i < fields.Length) return fields[i];
                    }
                    // Index -1 never matches, so columns with no fallback come back empty when the
                    // header lacks them.
                    return fallbackIndex < fields.Length ? fields[fallbackIndex] : "";
                }
                // Name keeps the full path schtasks prints ("\Dalrofen DBA - …"), which
                // RemoveTaskAsync accepts as it is.
                string name = Col("TaskName", 0);
                string nextRun = Col("Next Run Time", 5);
                string status = Col("Status", 6);
                string runAs = Col("Run As User", -1);
                string lastRun = Col("Last Run Time", -1);
                string lastResult = Col("Last Result", -1);
                string cmdLine = Col("Task To Run", -1);

                tasks.Add(new ScheduledTaskInfo
                {
                    Name = name,
                    NextRunTime = nextRun,
                    Status = status,
                    RunAsUser = runAs,
                    LastRunTime = lastRun,
                    LastResult = lastResult,
                    CommandLine = cmdLine,
                });
            }
        }
        return ScheduledTaskQueryResult.Ok(tasks);
    }

    /// <summary>
    /// Remove a scheduled task.
    /// </summary>
    public async Task<SchedulerResult> RemoveTaskAsync(string taskName)
    {
        // Case-sensitive prefix test, after the leading '\' that ListTasksAsync's names carry; a
        // lowercase prefix gets the prefix added a second time.
        string fullName = taskName.TrimStart('\\').StartsWith(TaskNamePrefix)
            ? taskName
            : TaskNamePrefix + " - " + taskName;

        bool success = await RunSchTasksAsync($"/delete /tn {QuoteArgument(fullName)} /f");

        return new SchedulerResult
        {
            TaskName = fullName,
            Success = success,
            Action = "delete"
        };
    }

    /// <summary>
    /// Remove all dalrofen-dba scheduled tasks.
    /// Throws InvalidOperationException if the task list cannot be queried
    /// so callers never mistake "query failed" for "zero tasks to remove".
    /// </summary>
    public async Task<List<SchedulerResult>> RemoveAllTasksAsync()
    {
        var results = new List<SchedulerResult>();
        var list = await ListTasksAsync();
        // Throws rather than returning an empty list so a failed query never reads as "nothing to
        // remove".
        if (!list.Success)
            throw new InvalidOperationException($"Cannot remove all tasks: {list.Error}");
        foreach (var t in list.Tasks)
            results.Add(await RemoveTaskAsync(t.Name));
        return results;
    }

    internal static string[] SplitCsvLine(string line)
    {
        var fields = new List<string>();
        var sb = new System.Text.StringBuilder();
        bool inQuotes = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                // Inside quotes a doubled "" is one literal quote; outside quotes a quote only
                // toggles quoting.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                { sb.Append('"'); i++; }
                else inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes)
            { fields.Add(sb.ToString().Trim()); sb.Clear(); }
            else sb.Append(c);
        }
        // The last field is always added, so an empty line yields one empty field and a trailing
        // comma yields an empty last field.
        fields.Add(sb.ToString().Trim());
        return fields.ToArray();
    }

    private async Task<bool> RunSchTasksAsync(string arguments) =>
        (await RunSchTasksWithOutputAsync(arguments)).success;

    private async Task<(bool success, string output)> RunSchTasksWithOutputAsync(string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "schtasks",
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            using var process = new Process { StartInfo = psi };
            process.Start();
            // Both streams are read before waiting for exit, so a full pipe buffer cannot block
            // the process.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            // On timeout the wait throws and the catch returns failure; the process itself is not
            // killed.
            await process.WaitForExitAsync(cts.Token);
            var ok = process.ExitCode == 0;
            var err = await stderrTask;
            var output = await stdoutTask;
            return (ok, err + output);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to run schtasks");
            return (false, ex.Message);
        }
    }

    // Same shape as RunSchTasksWithOutputAsync, but returns raw stdout.
    // Returns null when the process could not start or the deadline hit.
    private async Task<string?> RunSchTasksAndCaptureAsync(string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "schtasks",
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = new Process { StartInfo = psi };
            process.Start();
            // Drain both streams concurrently with the exit wait so a verbose
            // /v listing can never deadlock against a full pipe buffer.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            // CSV verbose listing is large on busy boxes; give it room.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await process.WaitForExitAsync(cts.Token);
            // Exit code is not checked here; a nonzero exit with output still returns that output,
            // and stderr is discarded.
            return await stdoutTask;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to run schtasks");
            return null;
        }
    }
}

public class ScheduledTaskQueryResult
{
    public List<ScheduledTaskInfo> Tasks { get; init; } = new();
    public bool Success { get; init; }
    public string? Error { get; init; }

    public static ScheduledTaskQueryResult Ok(List<ScheduledTaskInfo> tasks)
        => new() { Success = true, Tasks = tasks };
    public static ScheduledTaskQueryResult Failed(string error)
        => new() { Success = false, Error = error };
}

public class SchedulerResult
{
    public string TaskName { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string Action { get; set; } = "create";
    public string? Error { get; set; }
}

public class ScheduledTaskInfo
{
    public string Name { get; set; } = string.Empty;
    public string NextRunTime { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;

    // Extended — populated by ListTasksAsync from schtasks /v CSV columns.
    public string RunAsUser { get; set; } = string.Empty;
    public string LastRunTime { get; set; } = string.Empty;
    // "Last Result" column. Distinct from query success — see LastRunFailed.
    public string LastResult { get; set; } = string.Empty;
    /// <summary>The command line schtasks will run when the task fires.</summary>
    public string CommandLine { get; set; } = string.Empty;

    /// <summary>
    /// True when the last result is neither empty, "0", nor contains "N/A" or 267011
    /// (never ran: Task Scheduler's "has not yet run").
    /// </summary>
    public bool LastRunFailed =>
        !string.IsNullOrWhiteSpace(LastResult)
            && LastResult.Trim() is not ("0" or "267011")
            && !LastResult.Contains("N/A", StringComparison.OrdinalIgnoreCase);
}
