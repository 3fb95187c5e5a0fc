using System.Text.Json;
using Telvonex.Observability.Abstractions;
using Telvonex.Observability.Hosting;
using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Configuration.Generators;
using Telvonex.Dalrofen.Dba.Configuration.Validators;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure;
using Telvonex.Dalrofen.Dba.Infrastructure.Brokers;
using Telvonex.Dalrofen.Dba.Infrastructure.Client;
using Telvonex.Dalrofen.Dba.Infrastructure.Databases;
using Telvonex.Dalrofen.Dba.Infrastructure.Environment;
using Telvonex.Dalrofen.Dba.Infrastructure.Firewall;
using Telvonex.Dalrofen.Dba.Infrastructure.Health;
using Telvonex.Dalrofen.Dba.Infrastructure.Odbc;
using Telvonex.Dalrofen.Dba.Infrastructure.Ports;
using Telvonex.Dalrofen.Dba.Infrastructure.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli;

/// <summary>
/// The Dalrofen database-administration CLI: broker lifecycle plus area management, after-imaging,
/// backup/restore — point at a client folder, it figures the databases out.
/// </summary>
internal partial class Program
{
    // ── health ────────────────────────────────────────────────────────────

    private static async Task<int> RunHealthAsync(IServiceProvider services, string[] args)
    {
        bool jsonOutput = args.Any(a => a == "--json" || a == "-j");

        var environment = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (environment is null) return 1;

        // The probe opens a client connection per database, so the connection user's credentials
        // must be resolvable before anything is checked.
        var probeUser = await CommandHelpers.RequireCredentialsAsync(services, null, "health",
            requireCredentials: true);
        if (probeUser is null) return 1;

        var health = services.GetRequiredService<HealthService>();
        var cluster = CommandHelpers.ResolveCluster(services);

        // A single database is a natural question ("health sports2000"); anything else checks the lot.
        var named = CommandHelpers.ParseFlag(args, "--db", "-d");
        // The first argument not starting with '-' is used. A flag's value, such as the one after
        // --db, can match here too, but --db is checked first and takes precedence.
        var positional = args.FirstOrDefault(a => !a.StartsWith('-'));
        // Targets come from --db first, split on commas with blanks trimmed away, so "a, ,b" gives
        // a and b. Next comes the first bare argument, unless it is "all". Otherwise every
        // database is checked, in the cluster's startup order.
        var targets = !string.IsNullOrWhiteSpace(named)
            ? named.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : !string.IsNullOrWhiteSpace(positional) && positional != "all"
                ? [positional]
                : cluster.StartupOrder().Select(d => d.Name).ToArray();

        AnsiConsole.Write(new Rule("[bold cyan]Database Health[/]").RuleStyle("grey"));

        var results = await AnsiConsole.Status().Spinner(Spinner.Known.Dots).StartAsync("Reading virtual system tables…", async _ =>
        {
            var list = new List<DatabaseHealth>();
            // Databases are probed one at a time, in target order, so the results line up with the
            // order the table shows.
            foreach (var db in targets)
                list.Add(await health.CheckAsync(db));
            return list;
        });

        // ── JSON for scripts ───────────────────
        if (jsonOutput)
        {
            Console.WriteLine(JsonSerializer.Serialize(results.Select(h => new
            {
                database = h.DatabaseName,
                reachable = h.Reachable,
                error = h.Error,
                connectedUsers = h.ConnectedUsers,
                maxUsers = h.MaxUsers,
                bufferHitPercent = h.BufferHitPercent,
                bufferHitIsLow = h.BufferHitIsLow,
                lockEntries = h.LockEntries,
                beforeImageBytes = h.BeforeImageBytes,
                afterImagingEnabled = h.AfterImagingEnabled,
                areas = h.Areas.Select(a => new
                {
                    number = a.Number,
                    name = a.Name,
                    percentUsed = a.PercentUsed,
                    canGrow = a.CanGrow,
                    isWarning = a.IsWarning,
                    isCritical = a.IsCritical,
                }),
                hasConcerns = h.HasConcerns,
            }), new JsonSerializerOptions { WriteIndented = true }));
            // Scripts get a failing exit code when any database is unreachable or any of its areas
            // is critical. Warnings, low buffer hit and after-imaging being off still return 0.
            return results.Any(r => !r.Reachable || r.Areas.Any(a => a.IsCritical)) ? 1 : 0;
        }

        // ── The table ───────────────
        var table = new Table()
            .AddColumn("Database")
            .AddColumn("Users")
            .AddColumn("Buffer hit")
            .AddColumn("Locks")
            .AddColumn("BI size")
            .AddColumn("AI")
            .AddColumn("Fullest area");

        foreach (var h in results)
        {
            if (!h.Reachable)
            {
                // An unreachable row leaves every metric cell blank and puts the error text in the
                // last column. That text is escaped because a driver message may contain square
                // brackets.
                table.AddRow(h.DatabaseName, "[red]—[/]", "[red]—[/]", "[red]—[/]", "[red]—[/]",
                    "[red]—[/]", $"[red]{(h.Error ?? "unreachable").EscapeMarkup()}[/]");
                continue;
            }

            // A MaxUsers of zero or less means no limit was read, so only the connected count is
            // shown, with no "/0".
            var users = h.MaxUsers > 0 ? $"{h.ConnectedUsers}/{h.MaxUsers}" : h.ConnectedUsers.ToString();

            // A hit rate of zero or below is shown as a dash rather than 0.0%, because it means no
            // reading was taken, not a truly empty cache.
            var hit = h.BufferHitPercent <= 0
                ? "[grey]—[/]"
                : h.BufferHitIsLow
                    ? $"[yellow]{h.BufferHitPercent:0.0}%[/]"
                    : $"[green]{h.BufferHitPercent:0.0}%[/]";

            // The area worth showing is the fullest fixed-size one; failing that, the fullest of all.
            var fullest = h.Areas.Where(a => !a.CanGrow).OrderByDescending(a => a.PercentUsed).FirstOrDefault()
                          ?? h.Areas.OrderByDescending(a => a.PercentUsed).FirstOrDefault();

            var areaCell = fullest is null
                ? "[grey]—[/]"
                : fullest.IsCritical
                    ? $"[red]{fullest.Name.EscapeMarkup()} {fullest.PercentUsed:0.0}%[/]"
                    : fullest.IsWarning
                        ? $"[yellow]{fullest.Name.EscapeMarkup()} {fullest.PercentUsed:0.0}%[/]"
                        : fullest.CanGrow
                            ? $"[grey]{fullest.Name.EscapeMarkup()} {fullest.PercentUsed:0.0}% (grows)[/]"
                            : $"[green]{fullest.Name.EscapeMarkup()} {fullest.PercentUsed:0.0}%[/]";

            table.AddRow(
                h.DatabaseName,
                users,
                hit,
                h.LockEntries.ToString(),
                CommandHelpers.FormatBytes(h.BeforeImageBytes),
                h.AfterImagingEnabled ? "[green]on[/]" : "[yellow]off[/]",
                areaCell);
        }

        AnsiConsole.Write(table);

        // The verdicts, spelled out underneath.
        foreach (var reachable in results.Where(r => r.Reachable))
        {
            // The per-area verdicts are only walked for reachable databases. An unreachable one
            // has already had its error printed in the table.
            foreach (var add in reachable.AreasOfConcern)
            {
                AnsiConsole.MarkupLine(add.IsCritical
                    ? $"  [red]✗ {reachable.DatabaseName} / {add.Name.EscapeMarkup()} is {add.PercentUsed:0.0}% full " +
                      $"({CommandHelpers.FormatBytes(add.UsedBytes)} of {CommandHelpers.FormatBytes(add.TotalBytes)}) — add an extent[/]"
                    : $"  [yellow]⚠ {reachable.DatabaseName} / {add.Name.EscapeMarkup()} is {add.PercentUsed:0.0}% full " +
                      $"({CommandHelpers.FormatBytes(add.UsedBytes)} of {CommandHelpers.FormatBytes(add.TotalBytes)})[/]");
            }
        }

        var unreachable = results.Count(r => !r.Reachable);
        // This is not filtered on Reachable, unlike the after-imaging count below, so it relies on
        // an unreachable result never reporting BufferHitIsLow.
        var thinBuffers = results.Count(r => r.BufferHitIsLow);
        var noAfterImaging = results.Count(r => r.Reachable && !r.AfterImagingEnabled);

        AnsiConsole.WriteLine();
        if (thinBuffers > 0)
            AnsiConsole.MarkupLine($"[yellow]⚠ {thinBuffers} database(s) below a 95% buffer hit ratio — the buffer pool (-B) is likely undersized.[/]");
        if (noAfterImaging > 0)
            AnsiConsole.MarkupLine($"[yellow]⚠ After-imaging is off on {noAfterImaging} database(s): recovery is limited to the last backup, " +
                                   $"with no roll-forward.[/]");

        // An unreachable database has NO verdict — say so, instead of reporting no concerns.
        if (unreachable > 0)
        {
            AnsiConsole.MarkupLine($"[red]✗ {unreachable} database(s) could not be read.[/]");
            AnsiConsole.MarkupLine("[grey]Check 'status' for the brokers, and 'creds status' — the probe needs a DB login.[/]");
            // Unreachable databases are counted before the critical-area check, so a single
            // unreadable database fails the run even when every readable one is healthy.
            return 1;                                                // the box can't answer — don't report a clean bill
        }

        // Only a critical area fails a fully reachable run. Warnings, thin buffers and disabled
        // after-imaging are printed above but still exit 0, the same rule as the JSON path.
        return results.Any(r => r.Areas.Any(a => a.IsCritical)) ? 1 : 0;
    }

    private static int ShowCommandHelp(HelpRequest request)
    {
        // No command at all → the lifecycle summary.
        if (request.Path.Count == 0)
            return ShowHelp();

        // A null entry means the first word was not recognised. Only that word is echoed back,
        // followed by the general help.
        var entry = CommandHelpCatalog.Resolve(request.Path);
        if (entry is null)
        {
            AnsiConsole.MarkupLine($"[red]Unknown command: {Markup.Escape(request.Path[0])}[/]");
            ShowHelp();
            return 1;
        }

        AnsiConsole.MarkupLine($"[bold]dalrofen-dba {Markup.Escape(entry.Path)}[/] — {Markup.Escape(entry.Summary)}");
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine($"[bold]Usage:[/] dalrofen-dba {Markup.Escape(entry.Usage)}");

        var subcommands = CommandHelpCatalog.Subcommands(entry.Path);
        if (subcommands.Count > 0)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[bold]Subcommands:[/]");
            var subTable = new Table().Border(TableBorder.None).HideHeaders().AddColumn("").AddColumn("");
            // Each subcommand is listed under its last word only, because the parent path is
            // already shown in the heading.
            foreach (var sub in subcommands)
                subTable.AddRow($"[cyan]{Markup.Escape(sub.Words[^1])}[/]", Markup.Escape(sub.Summary));
            AnsiConsole.Write(subTable);
            AnsiConsole.MarkupLine($"[grey]Run [cyan]dalrofen-dba {Markup.Escape(entry.Path)} <subcommand> --help[/] for its options.[/]");
        }

        // Options and Notes may be null or empty. Either way the section is skipped entirely.
        if (entry.Options is { Count: > 0 })
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[bold]Options:[/]");
            var optTable = new Table().Border(TableBorder.None).HideHeaders().AddColumn("").AddColumn("");
            foreach (var opt in entry.Options)
                optTable.AddRow($"[cyan]{Markup.Escape(opt.Flags)}[/]", Markup.Escape(opt.Description));
            AnsiConsole.Write(optTable);
        }

        if (entry.Notes is { Count: > 0 })
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[bold]Notes:[/]");
            foreach (var note in entry.Notes)
                AnsiConsole.MarkupLine("  " + Markup.Escape(note));
        }

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine(entry.HasMutation
            ? "[yellow]Previews by default — nothing changes until --execute (-x) is added.[/]"
            : "[grey]Read-only unless a subcommand says otherwise.[/]");
        AnsiConsole.MarkupLine("[grey]Also: --quiet/-q, --log-file <path|dir>, --no-log. Help never touches a database.[/]");
        return 0;
    }

    // ── setup ────────────────────────────────────────────────────────────

    private static async Task<int> RunSetupAsync(IServiceProvider services, string[] args)
    {
        // With no arguments the action defaults to "help", which reaches the default branch. Any
        // unknown word does the same. Matching ignores case.
        var action = args.FirstOrDefault()?.ToLowerInvariant() ?? "help";

        switch (action)
        {
            case "generate" or "gen":
                // Subcommands receive the arguments with the action word removed.
                return await SetupGenerateAsync(services, args[1..]);
            case "wizard":
                return await SetupWizardAsync(services, args[1..]);
            case "validate" or "check":
                // Validate is the only subcommand that takes no arguments.
                return await SetupValidateAsync(services);
            case "firewall" or "fw":
                return await SetupFirewallAsync(services, args[1..]);
            case "ports" or "reserve-ports":
                return await SetupPortsAsync(services, args[1..]);
            case "odbc":
                return await SetupOdbcAsync(services, args[1..]);
            case "config":
                return await SetupConfigAsync(services, args[1..]);
            case "shortcuts":
                return await SetupShortcutsAsync(services, args[1..]);
            case "keygen":
                return await SetupKeyGenAsync(services, args[1..]);
            default:
                return ShowSetupHelp();
        }
    }

    private static async Task<int> SetupGenerateAsync(IServiceProvider services, string[] args)
    {
        var configManager = services.GetRequiredService<ConfigManager>();
        var dryRun = CommandHelpers.IsDryRun(args);
        var outputRoot = CommandHelpers.ParseFlag(args, "--output", "-o") ?? Directory.GetCurrentDirectory();

        // The generated .pf files carry no credentials unless a dev-only flag explicitly asks to embed them.
        var embedCredentials = args.Any(a => a is "--with-credentials" or "--embed-credentials" or "--dev");
        // Credentials are left out of the .pf files unless one of the three dev flags is given.
        // Any one of them turns embedding on.
        var omitCredentials = !embedCredentials;

        AnsiConsole.Write(new Rule((dryRun
            ? "[bold yellow]Setup — Dry Run (Preview)[/]"
            : "[bold cyan]Setup — Generate Config Files[/]")
            + (omitCredentials ? " [grey](credential-less .pf — clients auth via key.r)[/]" : " [yellow](EMBEDDING credentials in .pf — dev only)[/]")).RuleStyle(dryRun ? "yellow" : "grey"));

        if (dryRun) CommandHelpers.ShowDryRunBanner("setup generate");
        if (embedCredentials)
        {
            AnsiConsole.MarkupLine("[yellow]⚠ Embedding the DB password in the generated .pf files.[/]");
            AnsiConsole.MarkupLine("[grey]  Only do this on a Vendorco dev machine — never leave credentialled .pf on a client-readable share.[/]");
            // This is only a warning. Generation still goes ahead into a network path, since the
            // choice is left to the operator.
            if (IsNetworkPath(outputRoot))
                AnsiConsole.MarkupLine($"[red]  Output path [yellow]{outputRoot.EscapeMarkup()}[/] looks like a network share — this would expose the password to every client. Reconsider.[/]");
        }

        await AnsiConsole.Status().Spinner(Spinner.Known.Dots).StartAsync("Discovering environment...", async _ =>
        {
            // The only purpose is to let the spinner render before discovery starts. It does no
            // work of its own.
            await Task.Delay(200); // Give spinner time to show
        });

        var environment = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (environment is null) return 1;

        // ── broker sizing overrides ─────────────────────────────
        // The tuning flags are parsed up front so a bad value aborts before anything is written.
        if (!ApplyBrokerFlagOverrides(configManager, args, out var brokerOverlay, out var flagError))
        {
            AnsiConsole.MarkupLine($"[red]{flagError.EscapeMarkup()}[/]");
            return 1;
        }

        // The cluster comes from the configuration, not from the discovered environment.
        var cluster = configManager.BuildCluster();
        ShowBrokerSizing(cluster, configManager);

        var processPath = Environment.ProcessPath;
        // The running executable's path is passed on only when its file name starts with the
        // product prefix. Under any other host, such as a test runner or dotnet itself, the
        // generator gets null.
        if (string.IsNullOrWhiteSpace(processPath)
            || !Path.GetFileName(processPath).StartsWith(ObservabilityProduct, StringComparison.OrdinalIgnoreCase))
        {
            processPath = null;
        }

        var generator = new ConfigFileGenerator(
            services.GetRequiredService<ILogger<ConfigFileGenerator>>(),
            configManager.Config,
            environment,
            cluster,
            omitCredentials,
            services.GetService<CredentialResolver>(),
            processPath);

        if (dryRun)
        {
            // A dry run only computes file contents and their sizes. Nothing touches the output
            // directory.
            var preview = generator.GetPreview(outputRoot);
            AnsiConsole.WriteLine();

            var previewTable = new Table()
                .Title("[bold yellow]Files That Would Be Generated[/]")
                .AddColumn("File")
                .AddColumn("Size");

            foreach (var (path, content) in preview)
            {
                // Paths are shown relative to the output root. For example, with root C:\out the
                // file C:\out\setup\a.pf is listed as setup\a.pf.
                var relativePath = Path.GetRelativePath(outputRoot, path);
                previewTable.AddRow($"[yellow]{relativePath.EscapeMarkup()}[/]", $"{content.Length} bytes");
            }

            AnsiConsole.Write(previewTable);
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine($"[yellow]Would generate {preview.Count} files in [bold]{outputRoot.EscapeMarkup()}[/][/]");
            AnsiConsole.MarkupLine("[grey]Add --execute to write files.[/]");
        }
        else
        {
            await AnsiConsole.Status().Spinner(Spinner.Known.Dots).StartAsync("Generating configuration files...", async ctx =>
            {
                var result = await generator.GenerateAllAsync(outputRoot);

                ctx.Status("Done!");
                // This short pause keeps the "Done!" status visible before the spinner is cleared.
                await Task.Delay(300);

                AnsiConsole.WriteLine();
                var resultTable = new Table()
                    .Title("[bold]Generated Files[/]")
                    .AddColumn("File");
                foreach (var f in result.FilesGenerated)
                {
                    var relativePath = Path.GetRelativePath(outputRoot, f);
                    resultTable.AddRow($"[green]{relativePath.EscapeMarkup()}[/]");
                }
                AnsiConsole.Write(resultTable);

                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine($"[green]✓ Generated {result.FilesGenerated.Count} files in {outputRoot.EscapeMarkup()}[/]");
            });
        }

        // Persist tuning overrides only on a real run — a dry run must leave the configuration untouched.
        if (!dryRun && args.Any(a => a == "--save"))
        {
            // A failed save turns the whole command into a failure, even though the files were
            // already written.
            if (!await TrySaveBrokerOverlayAsync(services, configManager, brokerOverlay)) return 1;
        }

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[bold]Next steps:[/]");
        AnsiConsole.MarkupLine($"  1. Review generated files in [cyan]{Path.Combine(outputRoot, "setup").EscapeMarkup()}[/]");
        AnsiConsole.MarkupLine("  2. Run [bold cyan]dalrofen-dba start[/] to start all databases");
        AnsiConsole.MarkupLine("  3. Run [bold cyan]dalrofen-dba status[/] to verify brokers are running");
        return 0;
    }
}
