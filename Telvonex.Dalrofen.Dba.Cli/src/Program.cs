using System.Text.Json;
using System.Security.Principal;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Core.Workflows;
using Telvonex.Dalrofen.Dba.Infrastructure;
using Telvonex.Dalrofen.Dba.Infrastructure.Maintenance;
using Telvonex.Dalrofen.Dba.Schema;
using Microsoft.Extensions.Configuration;
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli;

partial class Program
{
    /// <summary>
    /// Map an <c>apply.df</c> file to the database it migrates, by its conventional file name.
    /// </summary>
    /// <remarks>
    /// The first known database name that the file name starts with (followed by <c>_</c>), or that
    /// the file name equals, is returned.
    /// </remarks>
    private static string? GuessDatabaseFromFileName(string path, IEnumerable<string> knownDatabases)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        return knownDatabases.FirstOrDefault(db =>
            name.StartsWith(db + "_", StringComparison.OrdinalIgnoreCase) ||
            name.Equals(db, StringComparison.OrdinalIgnoreCase));
    }

    static async Task<int> Main(string[] args)
    {
        // Snapshot exactly what was typed, for dry-run history / audit (DryRunRecordStore).
        CommandHelpers.OriginalArgs = args;

        // Mirror all console output into a rolling log file. This is what makes a scheduled run
        // (the \\server task) leave a transcript a human can read afterwards — interactive users
        // scrolling back in a console window already have one, so this is primarily for --quiet
        // jobs and the EventLog stack-trace record. Default location is next to the other run
        // state under %ProgramData%\Telvonex Solutions\Dalrofen\dba\logs; --log-file overrides, --no-log disables.
        CommandHelpers.PromptsSuppressed = args.Any(a => a is "--quiet" or "-q" or "--silent" or "--json" or "-j");
        var logDisabled = args.Any(a => a == "--no-log");
        var explicitLogFile = CommandHelpers.ParseFlag(args, "--log-file");
        // An explicit --log-file wins over the default directory; --no-log beats both, even when
        // --log-file is also given.
        var logPath = logDisabled ? null : explicitLogFile ?? SiteStatePaths.LogsDir();
        var tee = string.IsNullOrWhiteSpace(logPath) ? null : TeeTextWriter.Create(logPath);
        // Only an explicitly requested file earns a warning. A default location that cannot be
        // opened stays silent, so scheduled runs are not cluttered.
        if (explicitLogFile is not null && tee is null)
        {
            Console.Error.WriteLine($"Could not open log file '{explicitLogFile}' — continuing without file logging.");
        }
        // Attaching before anything else prints means the first-run prompt, the menu and command
        // output all reach the file.
        tee?.Attach();

        // Strip the logging flags so command handlers don't see them as operation args.
        args = CommandHelpers.StripFlag(args, "--log-file", null);
        args = args.Where(a => a != "--no-log").ToArray();

        // Scheduled Tasks entries mark themselves with --scheduled-job; the run identity is detected
        // from what was typed and the flag is stripped before dispatch.
        var scheduledRun = ScheduledRun.Detect(CommandHelpers.OriginalArgs);
        args = CommandHelpers.StripFlag(args, "--scheduled-job");
        try
        {
        int exitCode;
        if (args.Length == 0)
        {
            // A brand-new host (no site / profiles / stored credential) gets the setup wizard first
            // instead of a menu that can only dead-end at "credential ... not found". The wizard runs
            // through the same dispatcher, so its config writes and profile saves share one committed
            // host — the menu then loads that just-committed state.
            if (AnsiConsole.Profile.Capabilities.Interactive && await IsFirstRunAsync())
            {
                AnsiConsole.MarkupLine("[yellow]This looks like a new host — no site config, profiles, or stored credential yet.[/]");
                if (AnsiConsole.Confirm("Run the setup wizard now? [grey](recommended)[/]"))
                {
                    await RunCommandAsync(new[] { "setup", "wizard" });
                }
                AnsiConsole.WriteLine();
            }
            exitCode = await InteractiveMenu.RunAsync(RunCommandAsync, ListApplyTablesAsync,
                includeLive => CollectDashboardAsync(includeLive), ResolveDatabaseNamesAsync);
        }
        else
        {
            // A scheduled run gets the tee so the job runner can use the same transcript. Command
            // dispatch is passed as a delegate so the job wrapper decides when it runs.
            exitCode = scheduledRun is null
                ? await RunCommandAsync(args)
                : await RunScheduledJobAsync(scheduledRun, args, tee, () => RunCommandAsync(args));

            // Help invocations are not workflow steps — never append hints to them.
            if (HelpRequest.Detect(args) is null)
            {
                ShowNextSteps(args, exitCode);
            }
        }

        // A failure's full record also lands in the Windows Application log (source: TelvonexDalrofenDba) —
        // where an operator checks a background / scheduled run. Interactive sessions already saw it.
        if (exitCode != 0)
        {
            // With no arguments this records the menu's exit code, which LogFailureToEventLog
            // reports as "(interactive menu)".
            LogFailureToEventLog(args, exitCode);
        }

        return exitCode;
        }
        finally
        {
            // Flush + close the log file on every exit path (scheduled jobs, hints, failures).
            tee?.Dispose();
        }
    }

    /// <summary>
    /// Writes a non-success invocation to the Windows Application event log. Best effort only:
    /// a missing source (elevation needed to create one), old Windows, or a stripped server core
    /// must never turn a log call into a second failure.
    /// </summary>
    private static void LogFailureToEventLog(string[] args, int exitCode)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                return;
            }
            // Interactive single-operator sessions already show the failure on screen; the event
            // log is for unattended runs (scheduled tasks, EventLogOnly actions).
            if (AnsiConsole.Profile.Capabilities.Interactive &&
                !Console.IsOutputRedirected && !Console.IsInputRedirected)
            {
                return;
            }

            // Setting Source on an unregistered source can throw when elevation is missing; the
            // catch below absorbs that.
            using var log = new System.Diagnostics.EventLog("Application")
            {
                Source = "TelvonexDalrofenDba",
            };
            var what = args.Length == 0 ? "(interactive menu)" : "dalrofen-dba " + string.Join(' ', args);
            log.WriteEntry(
                $"{what} failed with exit code {exitCode}. " +
                @"See the run logs under %ProgramData%\Telvonex Solutions\Dalrofen\dba\logs\.",
                EventLogEntryType.Error);
        }
        catch
        {
            // No diagnosis in a logging path — the command output already carried it.
        }
    }

    /// <summary>
    /// After a command, point at the steps that usually follow (never after --help).
    /// Output is suppressed when stdout is piped, so scripted chains keep parsing.
    /// </summary>
    private static void ShowNextSteps(string[] args, int exitCode)
    {
        // Checked before WorkflowMap so piped output never gets extra trailing lines.
        if (Console.IsOutputRedirected)
        {
            return;
        }

        var steps = WorkflowMap.SuggestNext(args, exitCode);
        if (steps.Count == 0)
        {
            return;
        }

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[bold]Next:[/]");
        foreach (var step in steps)
        {
            AnsiConsole.MarkupLine("  [cyan]" + Markup.Escape(step.CommandLine) + "[/]");
            AnsiConsole.MarkupLine("    [grey]" + Markup.Escape(step.Why) + "[/]");
        }
    }

    /// <summary>
    /// True when this machine is the Dalrofen database host. The test is deliberately cheap and offline:
    /// the host's data directory — <c>environment.dbDataPath</c> in the loaded config — either exists
    /// here or the folder of any database configured with an explicit <c>dbPath</c> does. Two checks
    /// because <c>DataDirectory</c> assumes <c>dbDataPath</c> holds the database folders — it doesn't
    /// once the folders are configured individually. True when nothing is set, which preserves the
    /// pre-gate behaviour exactly on a fresh or un-deployed install (the wizard still has to run locally).
    /// </summary>
    private static bool IsDatabaseHost(ConfigManager configManager)
    {
        var dataRoot = configManager.Config.Environment?.DbDataPath;
        // With nothing configured, every command is allowed here, so setup can still run before
        // the data path exists.
        if (string.IsNullOrWhiteSpace(dataRoot))
        {
            return true;
        }
        if (Directory.Exists(dataRoot))
        {
            return true;
        }

        // No profile resolved yet (brand-new client folder), so the root may not be right — but a
        // database the user has already wired up with an explicit dbPath still grounds the check.
        var explicitDbRoots = (configManager.Config.Cluster?.Databases?.Values ?? Enumerable.Empty<Telvonex.Dalrofen.Dba.Configuration.DatabaseConfig>())
            .Select(d => d.DbPath)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => Path.GetDirectoryName(p))
            .Where(d => !string.IsNullOrWhiteSpace(d))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        // Empty when no database sets dbPath, so a configured but absent data root with no
        // explicit paths returns false.
        return explicitDbRoots.Any(Directory.Exists);
    }

    /// <summary>
    /// The wizard's precondition: nothing configured and nothing stored yet, *and* this is actually a
    /// database host. Building the host reads the config (pure file reads, no SQL), the local overlay
    /// path, the profile store and the protected secret store.
    /// A construction failure is treated as "not first run" to respect the frozen startup failure
    /// contract.
    /// </summary>
    private static async Task<bool> IsFirstRunAsync()
    {
        try
        {
            // An empty argument list keeps the caller's command-line words out of host
            // configuration for this probe.
            using var host = CreateHostBuilder(Array.Empty<string>()).Build();
            var configManager = host.Services.GetRequiredService<ConfigManager>();
            await configManager.LoadAsync();

            // Fast, file-only check first: a workstation whose db_data_path holds no databases is never
            // the host, regardless of what else is configured.
            if (!IsDatabaseHost(configManager))
            {
                return false;
            }

            // Any local overlay file means someone already configured this host, even if nothing
            // else is set.
            if (ConfigManager.ResolveLocalOverlayPath(Path.Combine(AppContext.BaseDirectory, "config", "appsettings.json")) !=
                null)
            {
                return false;
            }

            var profiles = host.Services.GetRequiredService<ProfileStore>();
            await profiles.LoadAsync();
            if (profiles.Profiles.Count > 0)
            {
                return false;
            }

            var store = host.Services.GetRequiredService<IProtectedSecretStore>();
            // Reached only when the host check passes and there is no overlay and no profiles;
            // stored site credentials are the last thing that can rule out a first run.
            return store.Sites.Count == 0;
        }
        catch
        {
            // A probe that throws means no wizard prompt. The menu then starts as usual and
            // surfaces the real failure itself.
            return false;
        }
    }

    /// <summary>
    /// The tables this client's migration <c>apply.df</c> actually ships — what
    /// <c>restore</c> considers "real Dalrofen data". Zero means the file isn't one to seed from.
    /// Empty on any resolve/parse trouble — never a reason to stop.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ListApplyTablesAsync(string db)
    {
        try
        {
            using var host = CreateHostBuilder([]).Build();
            await host.Services.GetRequiredService<ConfigManager>().LoadAsync();
            // A null discovery means the environment could not be resolved, so there is no work
            // root to look under.
            var discovery = await CommandHelpers.ResolveEnvironmentAsync(host.Services);
            if (discovery is null)
            {
                return [];
            }
            // The path follows the layout <WorkRoot>\migrations\<db>\apply.df, so the db name must
            // be a folder name.
            var path = Path.Combine(discovery.WorkRoot, "migrations", db, "apply.df");
            return File.Exists(path) ? DfTableFilter.ListTables(await File.ReadAllTextAsync(path)) : [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>The 5-Minute Look snapshot for the menu home, built on the same services as the
    /// dashboard command. A host that cannot even construct still gets an honest "could not observe"
    /// snapshot rather than an empty screen.</summary>
    private static async Task<DashboardSnapshot> CollectDashboardAsync(bool includeLive)
    {
        try
        {
            using var host = CreateHostBuilder(Array.Empty<string>()).Build();
            return await CollectDashboardSnapshotAsync(host.Services, includeLive);
        }
        catch (Exception ex)
        {
            // Only construction or collection failures land here; the message is shown as the
            // reason nothing was observed.
            return DashboardSnapshot.Failed(Environment.MachineName, ex.Message);
        }
    }

    /// <summary>
    /// Database names of this environment's cluster, in its startup order: the interactive
    /// menu's add/restore/database-scope selections. Unresolvable environment ⇒ built-in names.
    /// </summary>
    private static async Task<IReadOnlyList<string>> ResolveDatabaseNamesAsync()
    {
        try
        {
            using var host = CreateHostBuilder([]).Build();
            await host.Services.GetRequiredService<ConfigManager>().LoadAsync();
            // If the environment cannot resolve, the fallback names still let the menu offer
            // database choices.
            return CommandHelpers.ResolveCluster(host.Services).StartupOrder().Select(d => d.Name).ToList();
        }
        catch
        {
            // Returns the built-in list as is. Callers should not assume it matches this site's
            // configuration.
            return DatabaseCluster.CanonicalNames;
        }
    }

    private static async Task<int> RunCommandAsync(string[] args)
    {
        // `X --help` is "describe X", not "run X" — mutating commands must not execute, banners must
        // not print, and a host that can't resolve an environment still gets help. Answered before
        // any construction, whatever command the words parse to (`setup wizard --help` included).
        var help = HelpRequest.Detect(args);
        if (help is not null)
        {
            return ShowCommandHelp(help);
        }

        var command = args.FirstOrDefault()?.ToLowerInvariant() ?? "help";
        // Every non-dash word after the command joins into one lowercase phrase, so "backup verify
        // --db x" yields "verify x". The gates below match on this phrase, which is why host-only
        // checks use StartsWith rather than equality.
        var subCommand = string.Join(' ', args.Skip(1).Where(a => !a.StartsWith('-'))).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(subCommand))
        {
            subCommand = null;
        }

        // These words are answered without building a host, so they still work where configuration
        // cannot load. A handler is used if registered, otherwise general help prints.
        if (command is "version" or "--version" or "-v" or "-h" or "-?" or "help" or "--help")
        {
            // The handler receives null services, so any handler registered under these names must
            // not need the container.
            return _commands.TryGetValue(command, out var version)
                ? await version.ExecuteAsync(null, args.Skip(1).ToArray())
                : ShowHelp();
        }

        // The full argument list goes to the host builder, so the default builder can also read it
        // as configuration.
        using var host = CreateHostBuilder(args).Build();
        var logger = host.Services.GetRequiredService<ILogger<Program>>();
        var configManager = host.Services.GetRequiredService<ConfigManager>();
        await configManager.LoadAsync();

        try
        {
            // Host-only commands would otherwise die halfway — a browser download or a successful
            // import into the wrong machine's file set, printed as success. Point at the fix.
            if (RequiresDbHost(command, subCommand) && !IsDatabaseHost(configManager))
            {
                var commandName = subCommand is null ? command : $"{command} {subCommand}";
                var dataRoot = configManager.Config.Environment?.DbDataPath ?? "(unconfigured)";
                AnsiConsole.MarkupLine($"[red]✗ '{commandName}' must run on the Dalrofen database host.[/]");
                AnsiConsole.MarkupLine(
                    $"[grey]This machine has no database files at [yellow]{Markup.Escape(dataRoot)}[/] — " +
                    "dalrofen-dba's broker, backup and credential commands act on the server's local databases. Run it on the DB host.[/]");
                return 1;
            }

            // A command inside an open maintenance window contradicts the announcement — block-with-
            // --force, the same verdict as the menu's mutation door. Offline reads of
            // the single source of truth; --force is the override shared by every gate.
            if (BlocksOnMaintenanceWindow(command, subCommand) &&
                !args.Any(a => a == "--force") &&
                MaintenanceWindowStore.Read() is { } lease &&
                !MaintenanceWindowStore.IsStale(lease))
            {
                AnsiConsole.MarkupLine(
                    $"[red]✗ A maintenance window is open[/] — {Markup.Escape(lease.Reason)} by {Markup.Escape(lease.Owner)} until {lease.ExpiresUtc.ToLocalTime():yyyy-MM-dd HH:mm}.");
                AnsiConsole.MarkupLine("[grey]The window owns the databases while it is open. Finish it with 'dalrofen-dba maintenance end', or pass --force if you really mean to interfere.[/]");
                return 1;
            }

            int result;
            // Registered handlers take precedence, so a name added to _commands shadows the
            // matching switch case below.
            if (_commands.TryGetValue(command, out var handler))
            {
                result = await handler.ExecuteAsync(
                    host.Services,
                    args.Skip(1).ToArray());
            }
            else
            {
                switch (command)
                {
                    case "setup":
                        result = await RunSetupAsync(host.Services, args.Skip(1).ToArray());
                        break;
                    case "backup":
                        result = await RunBackupAsync(host.Services, args.Skip(1).ToArray());
                        break;
                    // "backup-db" is an alias for "backup" at dispatch. The maintenance gate only
                    // checks the word "backup", so this alias is not blocked by an open window.
                    case "backup-db":
                        result = await RunBackupAsync(host.Services, args.Skip(1).ToArray());
                        break;
                    case "restore":
                        result = await RunRestoreAsync(host.Services, args.Skip(1).ToArray());
                        break;
                    case "schedule":
                        result = await RunScheduleAsync(host.Services, args.Skip(1).ToArray());
                        break;
                    case "schema":
                        result = await RunSchemaAsync(host.Services, args.Skip(1).ToArray());
                        break;
                    case "struct":
                    // "struct" and "structure" are aliases, as are "ai" and "afterimage" below.
                    // The gates list only some alias spellings, so adding an alias means checking
                    // both gate lists.
                    case "structure":
                        result = await RunStructureAsync(host.Services, args.Skip(1).ToArray());
                        break;
                    case "health":
                        result = await RunHealthAsync(host.Services, args.Skip(1).ToArray());
                        break;
                    case "ai":
                    case "afterimage":
                        result = await RunAfterImageAsync(host.Services, args.Skip(1).ToArray());
                        break;
                    case "config":
                        result = await RunConfigAsync(host.Services, args.Skip(1).ToArray());
                        break;
                    case "profile":
                        result = await RunProfileAsync(host.Services, args.Skip(1).ToArray());
                        break;
                    case "dashboard":
                        result = await RunDashboardAsync(host.Services, args.Skip(1).ToArray());
                        break;
                    case "support":
                        result = await RunSupportAsync(host.Services, args.Skip(1).ToArray());
                        break;
                    case "maintenance":
                        result = await RunMaintenanceAsync(host.Services, args.Skip(1).ToArray());
                        break;
                    default:
                        AnsiConsole.MarkupLine($"[red]Unknown command: {command}[/]");
                        ShowHelp();
                        // Returns directly, skipping the result variable. This still passes
                        // through the catch's scope, but help output is not logged as an error.
                        return 1;
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            // The logger runs at Warning by default; Error passes, so the exception reaches the
            // console logger and the Spectre rendering below.
            logger.LogError(ex, "Unhandled exception");
            AnsiConsole.WriteException(ex, ExceptionFormats.ShortenEverything);
            return 1;
        }
    }

    /// <summary>
    /// Commands the maintenance gate answers — the ones that exist to come and go (the
    /// window's own, plus <c>start</c>/<c>restart</c>: an announced window whose databases still refuse
    /// connections is exactly what the window is for). Reads pass by design; <c>backup</c>'s
    /// read-half verbs (verify/cleanup/config/schema) pass because none of them move data.
    /// The verb is the first word of the joined subcommand phrase ("verify x" → "verify").
    /// </summary>
    private static bool BlocksOnMaintenanceWindow(string command, string? subCommand) => command switch
    {
        "start" or "start-db" or "restart" or "restore" or "restart-db" => true,
        "backup" => subCommand?.Split(' ')[0] is not ("verify" or "cleanup" or "config" or "schema"),
        "ai" => subCommand?.Split(' ')[0] is "enable" or "switch" or "archive",
        _ => false,
    };

    /// <summary>
    /// Exact, case-sensitive match on the command word; a null Sub covers every subcommand of that
    /// command. For a listed Sub the joined subcommand phrase only has to start with it, so extra
    /// positional words still match.
    /// </summary>
    private static bool RequiresDbHost(string command, string? subCommand) =>
        _hostOnly.Any(h => h.Command == command && (h.Sub is null || (subCommand?.StartsWith(h.Sub, StringComparison.Ordinal) ?? false)));

    private static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .ConfigureServices((context, services) =>
            {
                services.AddLogging(builder =>
                {
                    builder.AddConsole();

                    // Default to Warning so the commands' own output dominates. Increasing verbosity is an
                    // *ops* switch (DOTNET_LOGGING__CONSOLE__MINIMUMLEVEL=Information), deliberately not a
                    // positional option the operator could put in front of their next command.
                    builder.SetMinimumLevel(LogLevel.Warning);
                });

                services.AddDalrofenDbaServices();
                services.AddSingleton<IFirstRunConfirmation, SpectreFirstRunConfirmation>();
            });

    /// <summary>
    /// The <c>dashboard</c> command: the calm 5-Minute Look (readiness + verdict + change window +
    /// signals + next step) over the same <see cref="HomeStatusBuilder"/> the menu and
    /// <c>support dashboard --status</c> use — and because it builds the shared
    /// <see cref="DashboardSnapshot"/>, the shared next step too. Exit code is the verdict's severity.
    /// The live broker query (queue depth) only runs when <c>--live</c> is passed.
    /// </summary>
    private static async Task<int> RunDashboardAsync(IServiceProvider services, string[] args)
    {
        var includeLive = args.Any(a => a == "--live");
        var snapshot = await CollectDashboardSnapshotAsync(services, includeLive);
        // Both calls read the clock separately, so verdict and exit code can in principle straddle
        // a time boundary.
        DashboardView.RenderVerdict(HomeStatusBuilder.Build(snapshot, DateTime.UtcNow), showPaths: false);
        DashboardView.Render(snapshot, showKeys: false, 0);
        // The exit code comes from the snapshot's verdict, so a non-zero dashboard also triggers
        // the event-log record for unattended runs.
        return snapshot.SuggestedExitCode(DateTime.UtcNow);
    }

    /// <summary>
    /// Shared by dashboard and menu startup. Non-live by default so a curious operator cannot
    /// accidentally run the live broker query just by opening the dashboard.
    /// </summary>
    internal static async Task<DashboardSnapshot> CollectDashboardSnapshotAsync(
        IServiceProvider services,
        bool includeLive = false)
    {
        var discovery = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (discovery is null)
        {
            // Discovery failure becomes a Failed snapshot rather than an exception, so both the
            // dashboard and the menu render it the same way.
            return DashboardSnapshot.Failed(
                Environment.MachineName,
                "Environment not fully discovered. Run 'dalrofen-dba discover' first.");
        }

        return await services.GetRequiredService<DashboardCollector>()
            .CollectAsync(includeLive, discovery);
    }

}
