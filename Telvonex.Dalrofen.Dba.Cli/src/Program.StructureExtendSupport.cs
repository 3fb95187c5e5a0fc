/*
 * Implements the handlers for relocating and extending database structure, the command that writes
 * a support bundle, and a wrapper that runs scheduled jobs under a telemetry host. The two
 * structure commands follow one pattern. They resolve the environment, parse flags, pick databases
 * through StructureTargets and print a header rule. A dry run then previews the work and returns
 * 0. A real run first checks broker state, asks for confirmation unless --yes, -y or --force is
 * given, and then calls StructureService. The support command gathers a dashboard snapshot, the
 * scheduled task list, config paths and broker log paths, and hands them to SupportBundleBuilder
 * through SupportBundle.
 */
using Telvonex.Observability;
using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Infrastructure;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Infrastructure.Scheduling;
using Telvonex.Dalrofen.Dba.Infrastructure.Structure;
using Telvonex.Dalrofen.Dba.Infrastructure.Support;
using Telvonex.Dalrofen.Dba.Infrastructure.Telemetry;
using Telvonex.Dalrofen.Dba.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Spectre.Console;
using System.Text.Json;

namespace Telvonex.Dalrofen.Dba.Cli;

internal partial class Program
{
    /// <summary>
    /// Returns 0 for a dry run, for a declined confirmation, or when every database relocated, and
    /// returns 1 otherwise.
    /// </summary>
    static async Task<int> StructureRelocateAsync(IServiceProvider services, string[] args)
    {
        var environment = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (environment is null) return 1;
        var svc = services.GetRequiredService<StructureService>();
        var dryRun = CommandHelpers.IsDryRun(args);
        var to = CommandHelpers.ParseFlag(args, "--to", "-t");

        if (string.IsNullOrWhiteSpace(to))
        {
            AnsiConsole.MarkupLine("[red]--to <directory> is required.[/]");
            AnsiConsole.MarkupLine("[grey]dalrofen-dba structure relocate --to D:\\promundb\\live [[db|all]] [[--execute]][/]");
            return 1;
        }
        // Without --from, the current extents are assumed to sit in the environment's data path.
        var from = CommandHelpers.ParseFlag(args, "--from", "-f") ?? environment.DbDataPath;

        // The values given to --to and --from are taken out of the arguments, so a path is not
        // read as a database name. The flag tokens themselves are still passed on. The match
        // ignores case, so a database name spelled like one of those paths would be dropped too.
        var names = args.Where(a => !string.Equals(a, to, StringComparison.OrdinalIgnoreCase)
                                 && !string.Equals(a, from, StringComparison.OrdinalIgnoreCase)).ToArray();
        var databases = StructureTargets(names, svc);

        AnsiConsole.Write(new Rule(dryRun ? "[bold yellow]Structure Relocate — Dry Run[/]" : "[bold cyan]Structure Relocate[/]")
                            { Style = dryRun ? Style.Parse("yellow") : Style.Parse("grey") });

        // The backup gate runs only for a real run. A Stop outcome ends the command with 1 before
        // the path summary is printed.
        if (!dryRun && await Commands.BackupGate.CheckAsync(services, "structure", "relocate", databases.ToList(), args) == Commands.BackupGate.Outcome.Stop)
            return 1;

        AnsiConsole.MarkupLine($"[grey]From[/] [cyan]{Markup.Escape(from)}[/]  [grey]→ to[/] [cyan]{Markup.Escape(to)}[/]");
        AnsiConsole.MarkupLine("[grey]Relocate rewrites the .st and repairs the database — it does NOT move the files.[/]");
        AnsiConsole.MarkupLine("[grey]Stage the extents in the target directory first; 'backup offline' resolves every[/]");
        AnsiConsole.MarkupLine("[grey]extent from the .st, so it copies them all including any on other volumes.[/]");
        AnsiConsole.WriteLine();

        if (dryRun)
        {
            CommandHelpers.ShowDryRunBanner("structure relocate");
            foreach (var db in databases)
            {
                // Each database is previewed on its own. An error skips only that database and
                // does not change the dry run's exit code of 0.
                var (plan, changed, error) = svc.PreviewRelocate(db, to, from);
                if (error is not null) { AnsiConsole.MarkupLine($"  [red]✗ {db} — {Markup.Escape(error)}[/]"); continue; }
                AnsiConsole.MarkupLine($"  [cyan]{db}[/] — {changed} extent path(s) would change");
                // Shows at most four plan lines that mention the target directory, as a sample of
                // the rewritten extent paths.
                foreach (var line in plan.Split('\n').Where(l => l.Contains(to, StringComparison.OrdinalIgnoreCase)).Take(4))
                    AnsiConsole.MarkupLine("     [grey]" + Markup.Escape(line.Trim()) + "[/]");
            }
            AnsiConsole.MarkupLine("[grey]Add --execute to rewrite and repair. Every broker must be stopped.[/]");
            return 0;
        }

        // The check that brokers are down comes after the dry-run exit, so a preview still works
        // while brokers are running.
        if (!await EnsureBrokersDownAsync(services, "structure relocate")) return 1;

        if (!args.Any(a => a is "--yes" or "-y" or "--force"))
        {
            // Declining the prompt returns 0, not 1, since nothing failed.
            if (!AnsiConsole.Confirm($"Rewrite the structure of {databases.Length} database(s) to '{to}'?", false))
                return 0;
        }

        var results = new List<StructureOperationResult>();
        // Databases are processed one after another. Each one is tried even if an earlier one
        // failed, and results print only after all have finished.
        foreach (var db in databases) results.Add(await svc.RelocateAsync(db, to, from));
        foreach (var r in results)
            AnsiConsole.MarkupLine(r.Success
                ? $"  [green]✓[/] {r.DatabaseName} — {Markup.Escape(r.Detail)}"
                : $"  [red]✗ {r.DatabaseName} — {Markup.Escape(r.Detail)}[/]");
        var ok = results.Count(r => r.Success);
        AnsiConsole.MarkupLine($"[bold]{ok}/{results.Count} database(s) relocated[/]");

        // The reminder appears when at least one database succeeded, because the configured data
        // path still names the old directory.
        if (ok > 0)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[yellow]The move isn't finished — one more place carries the path:[/]");
            AnsiConsole.MarkupLine($"  [grey]1.[/] Set [cyan]environment.dbDataPath[/] to [cyan]{Markup.Escape(to)}[/] in the site overlay ([cyan]setup config path[/] shows where it lives)");
            AnsiConsole.MarkupLine("  [grey]then[/] [cyan]structure status[/] and [cyan]start --execute[/] to confirm.");
        }

        // A partial success counts as failure: relocating 2 of 3 databases returns 1.
        return ok == results.Count ? 0 : 1;
    }
    /// <summary>
    /// Plans and creates one new extent in one area of a single database, either offline or, with
    /// --online, against a running broker.
    /// </summary>
    static async Task<int> StructureExtendAsync(IServiceProvider services, string[] args)
    {
        if (await CommandHelpers.ResolveEnvironmentAsync(services) is null) return 1;
        var svc = services.GetRequiredService<StructureService>();
        var dryRun = CommandHelpers.IsDryRun(args);
        var area = CommandHelpers.ParseFlag(args, "--area", "-a");
        var sizeText = CommandHelpers.ParseFlag(args, "--size", "-s");
        var to = CommandHelpers.ParseFlag(args, "--to", "-t");
        var variable = args.Any(a => a is "--variable" or "--var");
        var online = args.Any(a => a == "--online");

        // The size stays null when --size is absent, which leaves the choice to PlanExtendAsync.
        // The value is a count of blocks: "4096" gives 4096, while "0", "-5" or "abc" are rejected
        // with 1.
        long? size = null;
        if (!string.IsNullOrWhiteSpace(sizeText))
        {
            if (!long.TryParse(sizeText, out var blocks) || blocks <= 0)
            {
                AnsiConsole.MarkupLine("[red]--size takes a positive number of BLOCKS, not '" + Markup.Escape(sizeText) + "'.[/]");
                return 1;
            }
            size = blocks;
        }
        // A variable extent grows on demand, so giving it a fixed size as well is refused.
        if (variable && size.HasValue)
        {
            AnsiConsole.MarkupLine("[red]--size and --variable are mutually exclusive: a variable extent has no fixed size.[/]");
            return 1;
        }

        // The values of the three flags are removed from the arguments before database names are
        // picked, so a value like "Schema Area" is not read as a database.
        var consumed = new[] { area, sizeText, to }.Where(v => !string.IsNullOrWhiteSpace(v)).ToArray();
        var targets = StructureTargets(args.Where(a => !consumed.Contains(a, StringComparer.OrdinalIgnoreCase)).ToArray(), svc);
        // If zero names or more than one remain after filtering, the command prints usage and
        // returns 1.
        if (targets.Length != 1)
        {
            AnsiConsole.MarkupLine("[red]extend takes exactly one database — how much space an area needs is a[/]");
            AnsiConsole.MarkupLine("[red]per-database decision.[/]");
            AnsiConsole.MarkupLine("[grey]dalrofen-dba structure extend inc [[--area \"Schema Area\"]] [[--size 1973952]] [[--execute]][/]");
            return 1;
        }
        var database = targets[0];

        AnsiConsole.Write(new Rule(dryRun ? "[bold yellow]Structure Extend — Dry Run[/]" : "[bold cyan]Structure Extend[/]")
                            { Style = dryRun ? Style.Parse("yellow") : Style.Parse("grey") });

        // A null plan means failure. planError may also be null, in which case a generic message
        // is shown.
        var (plan, planError) = await svc.PlanExtendAsync(database, area, size, variable, to);
        if (plan is null)
        {
            AnsiConsole.MarkupLine($"[red]✗ {database} — {Markup.Escape(planError ?? "could not plan the extension")}[/]");
            return 1;
        }

        var sizes = await svc.GetAreaBlockSizesAsync(database);
        // Looks up the block size by the plan's area name. If the area is missing, the block size
        // is null, and the byte total is shown only when FixedBytes still returns a value.
        int? blockSize = sizes.TryGetValue(plan.AreaName, out var bs) ? bs : null;

        AnsiConsole.MarkupLine($"[grey]Database[/] [cyan]{database}[/]  [grey]area[/] [cyan]{Markup.Escape(plan.AreaName)}[/]");
        AnsiConsole.MarkupLine($"[grey]New extent[/] [cyan]{Markup.Escape(plan.ExtentPath)}[/]");
        // A fixed extent shows its block count and, if known, its size in bytes. A variable extent
        // shows a reminder that it must stay last in its area.
        AnsiConsole.MarkupLine(plan.SizeBlocks is { } b
            ? $"[grey]Size[/] [cyan]{b} blocks" + (plan.FixedBytes(blockSize) is { } fb ? " = " + CommandHelpers.FormatBytes(fb) : "") + "[/] [grey](fixed)[/]"
            : "[grey]Size[/] [cyan]variable[/] [grey](grows on demand, must stay the area's last extent)[/]");
        AnsiConsole.MarkupLine("[grey]add.st[/]   [grey]" + Markup.Escape(plan.AddStContent.Trim()) + "[/]");
        // The subcommand shown is addonline or add, chosen by --online. The same flag is passed to
        // ExtendAsync.
        AnsiConsole.MarkupLine($"[grey]Command[/]  [grey]prostrct {(online ? "addonline" : "add")} {database} <add.st>[/]");
        foreach (var warning in plan.Warnings)
            AnsiConsole.MarkupLine("  [yellow]! " + Markup.Escape(warning) + "[/]");

        if (dryRun)
        {
            CommandHelpers.ShowDryRunBanner("structure extend " + database);
            AnsiConsole.MarkupLine(online
                ? "[grey]Add --execute to create the extent. The broker must be RUNNING for --online.[/]"
                : "[grey]Add --execute to create the extent. Every broker must be stopped.[/]");
            return 0;
        }

        // The broker checks come after the dry-run exit, so the plan can be previewed in either
        // broker state.
        if (online)
        {
            // --online adds the extent to a running database, so its broker must be up.
            if (!await EnsureBrokerUpAsync(services, database)) return 1;
        }
        else if (!await EnsureBrokersDownAsync(services, "structure extend"))
        {
            // This hint is printed only when an offline run is blocked by brokers that are still
            // running.
            AnsiConsole.MarkupLine("[grey]Or pass --online to add the extent without stopping anything.[/]");
            return 1;
        }

        if (!args.Any(a => a is "--yes" or "-y" or "--force"))
        {
            if (!AnsiConsole.Confirm($"Create {Path.GetFileName(plan.ExtentPath)} in '{plan.AreaName}'?", false)) return 0;
        }

        // The plan that was shown to the user is the one executed; nothing is planned again.
        var result = await svc.ExtendAsync(database, plan, online);
        AnsiConsole.MarkupLine(result.Success
            ? $"  [green]✓[/] {result.DatabaseName} — {Markup.Escape(result.Detail)}"
            : $"  [red]✗ {result.DatabaseName} — {Markup.Escape(result.Detail)}[/]");
        return result.Success ? 0 : 1;
    }

    /// <summary>
    /// Returns true if any open port entry belongs to the database, matched without regard to case.
    /// Otherwise it prints how to start the database or drop --online, and returns false.
    /// </summary>
    static async Task<bool> EnsureBrokerUpAsync(IServiceProvider services, string database)
    {
        var ports = await services.GetRequiredService<OeProcessManager>().GetAllPortStatusAsync();
        if (ports.Any(p => p.IsOpen && string.Equals(p.DatabaseName, database, StringComparison.OrdinalIgnoreCase)))
            return true;
        AnsiConsole.MarkupLine($"[red]✗ --online needs {database} to be running — no broker is listening for it.[/]");
        AnsiConsole.MarkupLine("[grey]Run 'dalrofen-dba start --execute', or drop --online to add the extent offline.[/]");
        return false;
    }
    /// <summary>
    /// <c>dalrofen-dba support</c> — everything Telvonex needs to diagnose a support case, in
    /// one file, with no password and no database contents in it. The point is that a
    /// client can hand it over without knowing what "run this SQL" means.
    /// </summary>
    static async Task<int> RunSupportAsync(IServiceProvider services, string[] args)
    {
        // When --output is not given this is null, and the destination falls through to the next
        // choice.
        var outDir = CommandHelpers.ParseFlag(args, "--output", "-o");

        AnsiConsole.Write(new Rule("[bold cyan]Get help from Telvonex[/]") { Style = Style.Parse("grey") });
        AnsiConsole.MarkupLine("[grey]Collects what Telvonex needs to diagnose the problem.[/]");
        AnsiConsole.MarkupLine("[grey]No passwords or database contents are included.[/]");
        AnsiConsole.WriteLine();

        var configManager = services.GetRequiredService<ConfigManager>();
        // The config is loaded before the environment and cluster are resolved from the same
        // service provider.
        await configManager.LoadAsync();
        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        var cluster = CommandHelpers.ResolveCluster(services);
        // The output folder is chosen in this order: --output, then the environment's backup path
        // when one is set (it defaults to empty), then a "support" folder under the state
        // directory. The last one still works when no environment resolves.
        var destination = outDir
            ?? (string.IsNullOrWhiteSpace(env?.BackupPath) ? null : env.BackupPath)
            ?? Path.Combine(SiteStatePaths.StateDir(), "support");

        // The snapshot is collected while a spinner shows. The status is then built from it using
        // the current UTC time.
        var snapshot = await AnsiConsole.Status().Spinner(Spinner.Known.Dots)
            .StartAsync("Collecting…", _ => CollectDashboardSnapshotAsync(services));
        var status = Telvonex.Dalrofen.Dba.Infrastructure.HomeStatusBuilder.Build(snapshot, DateTime.UtcNow);

        // Logs next to the structure. Only when the environment is known — with no
        // dbDataPath there is nothing real to look for, and a wrong path would misreport
        // "no log file" as though the site had fallen silent.
        var brokerLogs = env is not null
            ? cluster.Databases.Keys.Select(db => cluster.DbPathFor(db, env.DbDataPath) + ".lg")
            : Enumerable.Empty<string>();

        // A failed result or a thrown exception is written as text into this field, so the bundle
        // is still produced without the task list.
        string? scheduled;
        try
        {
            var scheduler = services.GetRequiredService<TaskSchedulerService>();
            var result = await scheduler.ListTasksAsync();
            scheduled = result.Success
                ? string.Join(Environment.NewLine, result.Tasks.Select(t =>
                    $"{t.Name}  | runs as {t.RunAsUser} | last {t.LastRunTime} | result {t.LastResult}"))
                : "(could not be read: " + result.Error + ")";
        }
        catch (Exception exception) { scheduled = "(could not be read: " + exception.Message + ")"; }

        SupportBundleResult bundle;
        try
        {
            // Any exception while writing the bundle ends the command with 1 and suggests choosing
            // another folder.
            bundle = SupportBundle(destination, snapshot, status, configManager, brokerLogs, scheduled);
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine("[red]✗ Could not write the file: " + Markup.Escape(ex.Message) + "[/]");
            AnsiConsole.MarkupLine("[grey]Try another folder with [cyan]--output <dir>[/].[/]");
            return 1;
        }

        // The size shown is read back from the written file on disk.
        var size = new FileInfo(bundle.Path).Length;
        AnsiConsole.MarkupLine($"[green]✓[/] Saved to [cyan]{Markup.Escape(bundle.Path)}[/] ({HomeStatusBuilder.FormatBytes(size)})");
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("   [bold]Reference:[/] [yellow]" + Markup.Escape(bundle.Reference) + "[/]");
        AnsiConsole.MarkupLine("   [grey]Email the file to[/] [cyan]support@vendor.example[/][grey], or attach it to your ticket.[/]");
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine($"[grey]Collected {bundle.IncludedCount} item(s):[/]");
        // Included items print first, then the skipped ones, each with its note.
        foreach (var item in bundle.Items.Where(i => i.Included))
            AnsiConsole.MarkupLine($"   [green]•[/] [grey]{Markup.Escape(item.Name)} — {Markup.Escape(item.Note)}[/]");
        foreach (var item in bundle.Items.Where(i => !i.Included))
            AnsiConsole.MarkupLine($"   [grey]◦ {Markup.Escape(item.Name)} — {Markup.Escape(item.Note)}[/]");
        return 0;
    }

    /// <summary>
    /// Gathers three config paths: the shipped appsettings.json under the app base directory, the
    /// local overlay and the profiles file. The bundle is stamped with local time, and the snapshot
    /// is added as indented JSON.
    /// </summary>
    static SupportBundleResult SupportBundle(string destination, DashboardSnapshot snapshot,
        Telvonex.Dalrofen.Dba.Infrastructure.HomeStatus status, ConfigManager configManager,
        IEnumerable<string> brokerLogs, string? scheduled)
    {
        var baseDir = AppContext.BaseDirectory;
        var configs = new List<string>
        {
            Path.Combine(baseDir, "config", "appsettings.json"),
            SiteStatePaths.LocalOverlayPath(),
            SiteStatePaths.ProfilesPath(),
        };

        return SupportBundleBuilder.Create(destination,
            snapshot.Host, DateTime.Now, VersionCommand.InformationalVersion(),
            BuildSummaryText(status, snapshot),
            JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true }),
            brokerLogs, configs, SiteStatePaths.LogsDir(), scheduled);
    }

    /// <summary>
    /// Builds the plain-text summary: a host and time line, the headline, one line per concern,
    /// then rows with labels padded to 16 characters. For example, a row labelled "Disk" has twelve
    /// spaces before its value.
    /// </summary>
    static string BuildSummaryText(Telvonex.Dalrofen.Dba.Infrastructure.HomeStatus status, DashboardSnapshot snapshot)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"{snapshot.Host} — {snapshot.TakenLocal:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();
        sb.AppendLine(status.Headline);
        sb.AppendLine();
        foreach (var concern in status.Concerns)
            sb.AppendLine($"  {(concern.Level == ConcernLevel.Problem ? "PROBLEM" : "warning")}: {concern.Summary}");
        // The blank line after the concerns is added only when there are concerns, so no double
        // gap appears.
        if (status.Concerns.Count > 0) sb.AppendLine();
        foreach (var row in status.Rows)
            sb.AppendLine($"  {row.Label,-16}{row.Value}");
        // When storage was only partly checked, a note explains why the live metrics are absent.
        if (status.PartiallyChecked)
        {
            sb.AppendLine();
            sb.AppendLine("  NOTE: storage detail was not checked — no database password is stored");
            sb.AppendLine("        on this host, so the live metrics could not be read.");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Runs a <c>--scheduled</c> job inside a telemetry host so its logging and
    /// trace are reported like every other command. The host is flushed and
    /// disposed in a finally.
    /// </summary>
    static async Task<int> RunScheduledJobAsync(ScheduledRunIdentity run, string[] args,
        TeeTextWriter? tee, Func<Task<int>> job)
    {
        // A telemetry warning is printed even when a host was created.
        var host = TryCreateTelemetryHost(out var telemetryWarning);
        if (telemetryWarning is not null) Console.WriteLine($"Reporting: {telemetryWarning}");

        // Without a host, the job runs with no reporting and there is nothing to flush.
        if (host is null) return await job();

        Action<string> report = message => Console.WriteLine($"Reporting: {message}");
        // The listener is declared outside the try, so it is disposed only after the finally block
        // has flushed the host. Export failures that happen during the flush are still reported.
        using var exportFailures = new TelvonexExportFailureListener(report);

        try
        {
            ScheduledJobReporter? reporter = null;
            IReadOnlyList<string> databases = Array.Empty<string>();
            try
            {
                // If resolving database names or creating the logger throws, the reporter stays
                // null.
                databases = ScheduledRun.Databases(args, await ResolveDatabaseNamesAsync());
                var logger = host.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Telvonex.Dalrofen.Dba.ScheduledJob");
                reporter = new ScheduledJobReporter(logger, "Telvonex.Dalrofen.Dba");
            }
            catch
            {
                // Reporting is best effort; the job still runs without it.
            }

            // With no reporter, the job still runs but without any reporting, and the host is
            // still flushed by the finally.
            if (reporter is null) return await job();
            using (reporter)
            {
                // When a tee writer is given, the reporter receives a callback that reads the
                // tee's recent lines when needed, along with its file path. Otherwise both are
                // null.
                return await reporter.RunAsync(run, databases, job,
                    tee is null ? null : () => tee.RecentLines,
                    tee?.FilePath);
            }
        }
        finally { FlushAndDispose(host, TelemetryFlushBudget); }
    }

    /// <summary>
    /// An overload for callers that do not need the telemetry warning.
    /// </summary>
    internal static IHost? TryCreateTelemetryHost()
    {
        return TryCreateTelemetryHost(out _);
    }
}
