using System.Linq;
using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Observability;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Trace;
using Spectre.Console;
using static Telvonex.Dalrofen.Dba.Cli.Commands.CommandHelpers;

namespace Telvonex.Dalrofen.Dba.Cli;

/// <summary>
/// Command-line entry point. When central export is enabled, a run's activities, metrics and logs are
/// exported through Telvonex.Observability; otherwise the run stays local.
/// </summary>
internal partial class Program
{
    // The product and service name every run reports under.
    internal const string ObservabilityProduct = "dalrofen-dba";

    /// <summary>
    /// Builds the telemetry host when central export is enabled, or returns null when it is not — in
    /// which case the run stays on the empty ambient tracer and the plain local run log
    /// file. On a successful build the returned host must be disposed by the caller (after flush), and
    /// the resolved status line is written to <paramref name="status"/>. A failure anywhere in the build
    /// degrades to local-only too.
    /// </summary>
    internal static Microsoft.Extensions.Hosting.IHost? TryCreateTelemetryHost(out string? status)
    {
        status = null;
        Microsoft.Extensions.Hosting.IHost? host = null;
        try
        {
            // DisableDefaults keeps the host from adding its own configuration sources and logging
            // providers, so only the sources added below feed the telemetry settings.
            Microsoft.Extensions.Hosting.HostApplicationBuilder builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(new Microsoft.Extensions.Hosting.HostApplicationBuilderSettings
            {
                DisableDefaults = true,
                ApplicationName = ObservabilityProduct,
                EnvironmentName = Microsoft.Extensions.Hosting.Environments.Production,
                ContentRootPath = AppContext.BaseDirectory
            });
            // This is the same source chain DescribeCentralReporting uses, so the description and
            // the real build resolve the same values.
            AddTelemetryConfiguration(builder.Configuration);
            // No console or debug logger is attached, so exported logs never mix into the
            // operator's terminal output.
            builder.Logging.ClearProviders();
            builder.Logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Information);
            builder.AddTelvonexObservability(ConfigureObservability);

            host = builder.Build();
            // The status is captured before the export check, so the caller gets a status line
            // even when null is returned.
            TelvonexObservabilityOptions options = host.Services.GetRequiredService<TelvonexObservabilityOptions>();
            status = options.ExportStatus;
            // When export is not active the built host is disposed right away; returning it would
            // keep providers alive for nothing.
            if (!options.Exporting)
            {
                host.Dispose();
                return null;
            }

            // Forces the providers so their registrations and exporters are live before the first
            // activity; the host dispose at the end of the run is the flush.
            host.Services.GetService<TracerProvider>();
            host.Services.GetService<MeterProvider>();
            host.Services.GetService<ILoggerFactory>();

            return host;
        }
        catch
        {
            // Build may have thrown before host was assigned, hence the null-conditional dispose.
            try
            {
                host?.Dispose();
            }
            catch
            {
                // Ignore cleanup failures; local reporting already continues.
            }

            // Any failure, including one in a provider constructor, ends as local-only, the same
            // as export being disabled.
            return null;
        }
    }

    /// <summary>
    /// Sets the product identity and the activity sources and meters the telemetry host listens to.
    /// </summary>
    private static void ConfigureObservability(TelvonexObservabilityOptions options)
    {
        options.Product = ObservabilityProduct;
        options.ServiceName = ObservabilityProduct;
        // A maintenance window is an event the operator reads by hand; every trace is kept.
        options.TraceSampleRatio = 1d;
        // Activities and metrics are exported only when their source or meter name matches these
        // strings exactly.
        options.ActivitySources.Add("Telvonex.Dalrofen.Dba");
        options.Meters.Add("Telvonex.Dalrofen.Dba");
    }

    // config/appsettings.json beside the executable, its local overlay when there is one, then the
    // environment variables.
    private static void AddTelemetryConfiguration(IConfigurationBuilder configuration)
    {
        string settingsPath = Path.Combine(AppContext.BaseDirectory, "config", "appsettings.json");
        // The file is optional, so a machine without it still builds, just with export off unless
        // environment variables enable it.
        configuration.AddJsonFile(settingsPath, optional: true, reloadOnChange: false);
        // A null path means there is no overlay; when present it is added after the base file, so
        // its keys win.
        string? overlayPath = ConfigManager.ResolveLocalOverlayPath(settingsPath, null);
        if (overlayPath != null)
        {
            configuration.AddJsonFile(overlayPath, optional: true, reloadOnChange: false);
        }

        // Environment variables are added last and override both JSON files.
        configuration.AddEnvironmentVariables();
    }

    /// <summary>
    /// The EFFECTIVE settings the way <see cref="TryCreateTelemetryHost"/> will resolve them — same
    /// config files through the same merge and the same machine-settings store. Used only to describe
    /// what central reporting would do, so a refusal to export is legible without running the build by
    /// hand. Never throws: an unreadable or incomplete state is itself the answer ("local only").
    /// </summary>
    internal static string DescribeCentralReporting()
    {
        try
        {
            ConfigurationBuilder builder = new ConfigurationBuilder();
            AddTelemetryConfiguration(builder);
            TelvonexObservabilityOptions options = TelvonexObservabilityResolver.Resolve(builder.Build(),
                ObservabilityProduct, ObservabilityProduct, Environments.Production, ConfigureObservability);
            if (options.Exporting)
            {
                // Blank identifiers are dropped, so client "c1" and an empty site yield "c1", both
                // give "c1 / s2", and neither omits the ", as" part.
                string who = string.Join(" / ", new[] { options.ClientId, options.SiteId }.Where(v => !string.IsNullOrWhiteSpace(v)));
                return $"each run's outcome is reported to Telvonex central monitoring ({options.Endpoint}{(who.Length > 0 ? ", as " + who : "")})";
            }

            if (!options.Enabled)
            {
                return "not reported centrally — TelvonexObservability:Enabled is false on this machine";
            }

            // Reaching this point means export is enabled but not active, so the machine token
            // file is the remaining explanation.
            string machineFile = MachineObservabilitySettings.DefaultPath;
            if (!File.Exists(machineFile))
            {
                return $"not reported centrally — this machine has no observability token ({machineFile})";
            }

            // A shell that cannot read the file says so rather than reporting on a token that may be
            // perfectly good.
            try
            {
                // The stream is opened and closed only to test whether this shell can read the
                // file; its content is not inspected here.
                using (File.OpenRead(machineFile)) { }
                return $"not reported centrally — {machineFile} holds no client token";
            }
            catch
            {
                // An unreadable file is reported conditionally, because the token may still be
                // valid for the account that runs the scheduled task.
                return $"reported centrally if {machineFile} holds a client token (not readable from this shell; the SYSTEM task can read it)";
            }
        }
        catch
        {
            return "not reported centrally — the observability settings could not be read";
        }
    }

    /// <summary>
    /// Flushes whatever the command exported, then disposes the host, never past <paramref name="budget"/>:
    /// the shell must not lose an exit code to a hung network. On timeout the providers keep running on
    /// their background threads until the process exits.
    /// </summary>
    internal static void FlushAndDispose(Microsoft.Extensions.Hosting.IHost host, TimeSpan budget)
    {
        try
        {
            // The flush runs on a pool thread so Wait can give up after the budget; a hung
            // exporter then cannot hold the exit code.
            Task.Run(() =>
            {
                // Each ForceFlush receives the whole budget, for example 8000 for 8 seconds, but
                // Wait caps the total, so later flushes may be cut short.
                int ms = (int)budget.TotalMilliseconds;
                // Each provider is flushed in its own try, so one failing exporter does not stop
                // the others or the dispose.
                try { host.Services.GetService<TracerProvider>()?.ForceFlush(ms); } catch { }
                try { host.Services.GetService<LoggerProvider>()?.ForceFlush(ms); } catch { }
                try { host.Services.GetService<MeterProvider>()?.ForceFlush(ms); } catch { }
                // Dispose comes after the flushes, so anything still buffered is pushed before the
                // providers shut down.
                try { host.Dispose(); } catch { }
            }).Wait(budget);
        }
        catch
        {
            // Best effort; local reporting already completed.
        }
    }

    // Command name -> handler. Each verb owns its body, and Program stays the switch that names them.
    private static readonly Dictionary<string, ICommandHandler> _commands = new(StringComparer.OrdinalIgnoreCase)
    {
        ["discover"] = new DiscoverCommand(),
        ["start"] = new StartCommand(),
        ["start-db"] = new StartCommand(),
        ["stop"] = new StopCommand(),
        ["stop-db"] = new StopCommand(),
        ["restart"] = new RestartCommand(),
        ["restart-db"] = new RestartCommand(),
        ["status"] = new StatusCommand(),
        ["logs"] = new LogsCommand(),
        ["creds"] = new CredsCommand(),
        ["doctor"] = new DoctorCommand(),
        ["users"] = new UsersCommand(),
        ["version"] = new VersionCommand(),
        ["--version"] = new VersionCommand(),
        ["-v"] = new VersionCommand(),
        ["completion"] = new CompletionCommand(),
    };

    // Host-only verbs gated by RequiresDbHost. A null sub-command gates every run of the command.
    private static readonly (string Command, string? Sub)[] _hostOnly =
    [
        ("start", null), ("stop", null), ("restart", null), ("start-db", null), ("stop-db", null), ("restart-db", null),
        ("backup", null), ("backup-db", null), ("restore", null), ("creds", "rotate"), ("users", null),
        ("structure", "repair"), ("structure", "relocate"), ("structure", "capture"), ("structure", "extend"),
        ("ai", "enable"), ("ai", "switch"), ("ai", "archive"),
        ("setup", "ports reserve"), ("setup", "ports release"), ("setup", "firewall add"), ("setup", "firewall remove"),
        ("setup", "keygen"),
        ("maintenance", "start"), ("maintenance", "end"), ("maintenance", "abort"), ("maintenance", "renew"),
        ("schema", "update")
    ];

    /// <summary>
    /// Several words are aliases for the same step, such as begin for start and cancel for abort.
    /// </summary>
    private static readonly string[] MaintenanceSubcommands = ["start", "begin", "end", "finish", "abort", "cancel", "renew", "watchdog", "status"];

    // Ceiling default for restore --all --max-spread.
    private static readonly TimeSpan DefaultMaxSpread = TimeSpan.FromHours(12);

    // How long the best-effort telemetry export may hold the prompt after the command's exit code is
    // already known.
    private static readonly TimeSpan TelemetryFlushBudget = TimeSpan.FromSeconds(8);

    // Parses an `int` flag value that must be at least `min`; invalid → null with `error` set.
    internal static int? ParseIntAtLeast(string flag, string raw, int min, ref string error)
    {
        error = "";
        // A parse failure and a value below min give the same message; for example "0" with min 1
        // is rejected, as is "abc". On success error stays empty.
        if (!int.TryParse(raw, out int value) || value < min)
        {
            error = $"Invalid {flag} value '{raw}'. Pass an integer >= {min}.";
            return null;
        }

        return value;
    }

    /// <summary>
    /// Shared preview-then-execute driver for the wizards: ALWAYS runs the sub-command read-only (a
    /// preview the operator sees — nothing executes that they didn't see), then asks once and re-runs
    /// with <paramref name="extraExecuteArgs"/> plus --execute. Returns true when the wizard may keep
    /// going (operator declined, execution succeeded, or the operator chose to continue after a problem).
    /// </summary>
    internal static async Task<bool> PreviewThenExecuteAsync(string[] previewArgs, string[]? extraExecuteArgs = null)
    {
        AnsiConsole.WriteLine();
        // The preview always runs first, without --execute, so the operator sees each step before
        // it is run.
        int previewExit = await RunCommandAsync(previewArgs);
        // A failed preview offers to continue, defaulting to no, and nothing is executed for this
        // step either way.
        if (previewExit != 0)
        {
            // A warning and a continue-or-stop, not a wall — but never silent.
            return AnsiConsole.Confirm("[red]That step reported a problem.[/] Continue the wizard anyway?", false);
        }

        if (!ConfirmExecute("dalrofen-dba " + string.Join(' ', previewArgs)))
        {
            // Declining skips only this step; the wizard carries on to the next one.
            return true; // operator declined the execution; the preview itself is not a problem
        }

        // The arguments go in this order: the preview arguments, then the extra execute arguments,
        // then --execute as the last token.
        int execExit = await RunCommandAsync([.. previewArgs, .. extraExecuteArgs ?? [], "--execute"]);
        // A failed execution asks the same continue question, and the default again stops the
        // wizard.
        return execExit == 0 || AnsiConsole.Confirm("[red]That step reported a problem.[/] Continue the wizard anyway?", false);
    }

    internal static void WizardNotice(string msg) => AnsiConsole.MarkupLine("[grey]" + Markup.Escape(msg) + "[/]");

    // The apply plan SchemaApplyAsync builds per database from its apply.df.
    private sealed record SchemaApplyPlan(
        string Db,
        string ApplyPath,
        bool HasFile,
        IReadOnlyList<string>? Matched = null,
        IReadOnlyList<string>? NotFound = null,
        bool Skip = false,
        Telvonex.Dalrofen.Dba.Infrastructure.Schema.ApplyFreshness Freshness = Telvonex.Dalrofen.Dba.Infrastructure.Schema.ApplyFreshness.Unknown,
        string Checksum = "")
    {
        /// <summary>
        /// Null lists become empty lists, so callers can enumerate them without null
        /// checks.
        /// </summary>
        public IReadOnlyList<string> Matched { get; init; } = Matched ?? Array.Empty<string>();

        public IReadOnlyList<string> NotFound { get; init; } = NotFound ?? Array.Empty<string>();

        // A database all of whose targets were already loaded at the current bundle identity gets no
        // subprocess — a run that loads nothing is busywork that can only fail.
        public string SkipReason => Freshness == Telvonex.Dalrofen.Dba.Infrastructure.Schema.ApplyFreshness.Current
            ? "already applied (identical apply.df) — nothing to load"
            : "none of the requested tables present";
    }
}
