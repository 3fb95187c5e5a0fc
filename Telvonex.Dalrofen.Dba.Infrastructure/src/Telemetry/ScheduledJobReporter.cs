using System.Diagnostics;
using System.Diagnostics.Metrics;
using Telvonex.Dalrofen.Dba.Core;
using Microsoft.Extensions.Logging;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Telemetry;

/// <summary>
/// Wraps a scheduled-job run with an <see cref="Activity"/>, a success/failure
/// counter and a duration histogram.
/// </summary>
/// <remarks>
/// Each reporting step — the <see cref="Activity"/> tags, the metrics and
/// the log entry — is wrapped in its own <see cref="Try(Action)"/>, so a
/// failure to report a run never changes its outcome.
/// </remarks>
public sealed class ScheduledJobReporter : IDisposable
{
    /// <summary>The <see cref="ActivitySource"/> and <see cref="Meter"/> name.</summary>
    public const string SourceName = "Telvonex.Dalrofen.Dba";

    /// <summary>The name of the root <see cref="Activity"/> per run.</summary>
    public const string ActivityName = "dalrofen-dba.scheduled-job";

    /// <summary>Counter name.</summary>
    public const string RunsCounterName = "dalrofen_dba_job_runs";

    /// <summary>Histogram name.</summary>
    public const string DurationHistogramName = "dalrofen_dba_job_duration";

    /// <summary>The <see cref="ILogger"/> category under which run outcomes are written.</summary>
    public const string LogCategory = "Telvonex.Dalrofen.Dba.ScheduledJob";

    /// <summary>
    /// The placeholder names become structured log properties, so renaming one changes the fields
    /// that log queries see.
    /// </summary>
    public const string LogTemplate = "Scheduled job {JobKind} {Outcome} in {DurationSeconds}s";
    public const string FailureLogTemplate = "Scheduled job {JobKind} {Outcome} in {DurationSeconds}s: {Error}";

    public const string Success = "success";
    public const string Failure = "failure";

    // Activity tag names.
    public const string JobKindTag = "job.kind";
    /// <summary>
    /// These are activity tags and log-scope keys; job.command and dalrofen.databases can vary
    /// widely, so they stay out of the metrics.
    /// </summary>
    public const string OutcomeTag = "job.outcome";
    public const string ExitCodeTag = "job.exit_code";
    public const string TriggerTag = "job.trigger";
    public const string CommandTag = "job.command";
    public const string RunLogTag = "job.run_log";

    public const string DatabasesTag = "dalrofen.databases";

    // Metric tag names — kept low cardinality on purpose.
    public const string JobKindLabel = "job_kind";
    /// <summary>
    /// Metric labels are limited to job kind and outcome so the number of series stays small.
    /// </summary>
    public const string OutcomeLabel = "outcome";

    private readonly ActivitySource _source;
    private readonly Meter _meter;
    private readonly Counter<long> _runs;
    private readonly Histogram<double> _duration;
    private readonly ILogger _logger;

    public ScheduledJobReporter(ILogger logger, string sourceName = SourceName)
    {
        _logger = logger;
        // Version may be null, in which case the source and meter carry no version.
        var version = typeof(ScheduledJobReporter).Assembly.GetName().Version?.ToString();
        _source = new ActivitySource(sourceName, version);
        _meter = new Meter(sourceName, version);
        _runs = _meter.CreateCounter<long>(RunsCounterName, "{run}", "Scheduled dalrofen-dba job runs, by job kind and outcome.");
        _duration = _meter.CreateHistogram<double>(DurationHistogramName, "s", "Scheduled dalrofen-dba job duration.");
    }

    /// <summary>
    /// Runs <paramref name="job"/> as the body of an <see cref="Activity"/>,
    /// returning its exit code unchanged.
    /// </summary>
    /// <param name="recentOutput">
    /// The tail of the run's output, quoted in the failure summary when
    /// the job exits with a non-zero code.
    /// </param>
    public async Task<int> RunAsync(
        ScheduledRunIdentity run,
        IReadOnlyList<string> databases,
        Func<Task<int>> job,
        Func<IEnumerable<string>>? recentOutput = null,
        string? runLog = null)
    {
        // StartActivity returns null when nothing listens, so every later use of the activity
        // checks for null.
        var activity = Try(() => _source.StartActivity(ActivityName, ActivityKind.Internal));
        Try(() =>
        {
            if (activity is null)
            {
                return;
            }

            activity.SetTag(JobKindTag, run.JobKind);
            activity.SetTag(TriggerTag, TriggerValue(run.Trigger));
            if (run.Job is not null)
            {
                activity.SetTag(CommandTag, run.Job.Command);
            }

            if (databases.Count > 0)
            {
                activity.SetTag(DatabasesTag, databases.ToArray());
            }

            if (!string.IsNullOrWhiteSpace(runLog))
            {
                activity.SetTag(RunLogTag, runLog);
            }
        });

        var stopwatch = Stopwatch.StartNew();
        int exitCode;
        try
        {
            // The stopwatch starts only after tagging, so the recorded duration covers the job
            // alone.
            exitCode = await job();
        }
        catch (Exception ex)
        {
            // A thrown exception is recorded with no exit code; then the exception is rethrown
            // unchanged, so reporting never swallows it.
            Try(() => Record(run, databases, activity, stopwatch.Elapsed, exitCode: null, $"{ex.GetType().Name}: {ex.Message}", ex, runLog));
            throw;
        }

        Try(() =>
        {
            // Any non-zero exit code counts as failure; the output tail is read only in that case.
            var error = exitCode == 0 ? null : ScheduledRun.FailureSummary(recentOutput?.Invoke(), exitCode);
            Record(run, databases, activity, stopwatch.Elapsed, exitCode, error, exception: null, runLog);
        });
        return exitCode;
    }

    private void Record(
        ScheduledRunIdentity run,
        IReadOnlyList<string> databases,
        Activity? activity,
        TimeSpan elapsed,
        int? exitCode,
        string? error,
        Exception? exception,
        string? runLog)
    {
        // Outcome follows from the error text alone: a thrown job or a non-zero exit always
        // supplies one.
        var outcome = error is null ? Success : Failure;
        // Rounded to one decimal for the log message only; the histogram gets the unrounded value.
        var seconds = Math.Round(elapsed.TotalSeconds, 1);

        try
        {
            Try(() =>
            {
                if (activity is null)
                {
                    return;
                }

                activity.SetTag(OutcomeTag, outcome);
                if (exitCode is { } code)
                {
                    activity.SetTag(ExitCodeTag, code);
                }

                if (exception is not null)
                {
                    activity.AddException(exception);
                }

                activity.SetStatus(error is null ? ActivityStatusCode.Ok : ActivityStatusCode.Error, error);
            });

            Try(() =>
            {
                var tags = new TagList
                {
                    { JobKindLabel, run.JobKind },
                    { OutcomeLabel, outcome },
                };
                _runs.Add(1, tags);
                _duration.Record(elapsed.TotalSeconds, tags);
            });

            Try(() =>
            {
                // The full tags go in a log scope instead of metric labels, so detail is kept
                // without adding series.
                var scope = new Dictionary<string, object?>
                {
                    [ExitCodeTag] = exitCode,
                    [TriggerTag] = TriggerValue(run.Trigger),
                    [DatabasesTag] = string.Join(",", databases),
                    [RunLogTag] = runLog,
                };
                using (_logger.BeginScope(scope))
                {
                    if (error is null)
                    {
                        _logger.LogInformation(LogTemplate, run.JobKind, outcome, seconds);
                    }
                    else
                    {
                        _logger.LogError(exception, FailureLogTemplate, run.JobKind, outcome, seconds, error);
                    }
                }
            });
        }
        finally
        {
            // The activity ends here, even if a reporting step throws, so its duration covers the
            // job plus reporting.
            activity?.Dispose();
        }
    }

    private static string TriggerValue(ScheduledRunTrigger trigger) =>
        trigger switch
        {
            ScheduledRunTrigger.Marker => "marker",
            _ => "legacy-command-line",
        };

    private static void Try(Action action)
    {
        try
        {
            action();
        }
        catch
        {
            // A failure to report a run's outcome must never decide it.
        }
    }

    /// <summary>
    /// Returns null when the call throws, which callers treat the same as having no activity.
    /// </summary>
    private static T? Try<T>(Func<T?> func) where T : class
    {
        try
        {
            return func();
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        _source.Dispose();
        _meter.Dispose();
    }
}
