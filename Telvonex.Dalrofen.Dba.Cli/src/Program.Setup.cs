/*
 * Implements the CLI's health report, per-command help and the setup command family.
 * RunHealthAsync resolves the environment and a connection user, probes each target database one
 * after another through HealthService, and then writes either JSON or a table with verdicts.
 * RunSetupAsync passes the arguments after the first word to one handler per subcommand.
 * SetupGenerateAsync parses the sizing flags first: ApplyBrokerFlagOverrides changes
 * configManager.Config.Cluster in memory, and BuildCluster then reads that changed config, so the
 * sizing table and the generated files both reflect the flags. The overlay is only saved after a
 * real run with --save. The wizard runs the same commands through PreviewThenExecuteAsync and
 * passes its sizing answers to generate as flags.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Configuration.Generators;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure;
using Telvonex.Dalrofen.Dba.Infrastructure.Firewall;
using Telvonex.Dalrofen.Dba.Infrastructure.Health;
using Telvonex.Dalrofen.Dba.Infrastructure.Odbc;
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
        // The flag can appear anywhere in args, before or after a database name, in either its
        // long or short form.
        bool jsonOutput = args.Any(a => a == "--json" || a == "-j");

        // A null environment ends the command with exit 1 before any credentials are checked or
        // any database is probed.
        var environment = await CommandHelpers.ResolveEnvironmentAsync(services, jsonOutput);
        if (environment is null) return 1;

        // The probe opens a client connection per database, so the connection user's credentials
        // must be resolvable before anything is checked.
        var probeUser = await CommandHelpers.RequireCredentialsAsync(services, null, "health",
            requireCredentials: true);
        // Null means no usable login was found; the command exits 1 without opening any database
        // connection.
        if (probeUser is null) return 1;

        var health = services.GetRequiredService<HealthService>();
        // The cluster is used here only to supply the default target list, in startup order, when
        // no database is named.
        var cluster = CommandHelpers.ResolveCluster(services);

        // A single database is a natural question ("health sports2000"); anything else checks the lot.
        var named = CommandHelpers.ParseFlag(args, "--db", "-d");
        // This is the first argument that does not start with a dash, so "health -j sports2000"
        // still finds the name. When --db is given, its value wins even though that value also
        // matches here.
        var positional = args.FirstOrDefault(a => !a.StartsWith('-'));
        // Precedence is --db, then the positional name unless it is "all", then every cluster
        // database. For example, "--db a, b,,c" gives ["a","b","c"], because empty entries are
        // dropped and blanks are trimmed; "health all" or no name gives the full startup order.
        var targets = !string.IsNullOrWhiteSpace(named)
            ? named.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : !string.IsNullOrWhiteSpace(positional) && positional != "all"
                ? [positional]
                : cluster.StartupOrder().Select(d => d.Name).ToArray();

        // Databases are probed one at a time in target order, so the results keep the order the
        // operator asked for. Both output paths call this one closure, so the probe runs exactly
        // once either way.
        async Task<List<DatabaseHealth>> ProbeAsync()
        {
            var list = new List<DatabaseHealth>();
            foreach (var db in targets)
                list.Add(await health.CheckAsync(db));
            return list;
        }

        // No rule or spinner with --json, whose stdout is the JSON alone.
        if (!jsonOutput) AnsiConsole.Write(new Rule("[bold cyan]Database Health[/]").RuleStyle("grey"));
        // In JSON mode the probe is awaited directly. Otherwise the same probe runs inside the
        // spinner, and StartAsync hands its list back as the result.
        var results = jsonOutput ? await ProbeAsync()
            : await AnsiConsole.Status().Spinner(Spinner.Known.Dots).StartAsync("Reading virtual system tables…", _ => ProbeAsync());

        // ── JSON for scripts ───────────────────
        if (jsonOutput)
        {
            // The anonymous projection fixes the camelCase field names that scripts read,
            // independent of DatabaseHealth's property names. Areas are nested per database, and
            // the indented output goes to plain stdout.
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
            // Exit code for scripts: 1 when any database is unreachable or has a critical area.
            // Warnings, a low buffer hit ratio or after-imaging being off still give 0.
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
            // An unreachable database has no figures, so every cell is a red dash. The last column
            // carries the error, escaped because its text may contain square brackets that Spectre
            // would read as markup; a null error reads "unreachable".
            if (!h.Reachable)
            {
                table.AddRow(h.DatabaseName, "[red]—[/]", "[red]—[/]", "[red]—[/]", "[red]—[/]",
                    "[red]—[/]", $"[red]{(h.Error ?? "unreachable").EscapeMarkup()}[/]");
                continue;
            }

            // With MaxUsers 30 and 12 connected, the cell reads "12/30". When no maximum is known
            // (0 or less), it shows just "12".
            var users = h.MaxUsers > 0 ? $"{h.ConnectedUsers}/{h.MaxUsers}" : h.ConnectedUsers.ToString();

            // A hit ratio of zero or below means no reading, so it shows a grey dash rather than
            // "0.0%". Otherwise the cell is yellow when flagged low and green when not; for
            // example, 97.345 prints as "97.3%".
            var hit = h.BufferHitPercent <= 0
                ? "[grey]—[/]"
                : h.BufferHitIsLow
                    ? $"[yellow]{h.BufferHitPercent:0.0}%[/]"
                    : $"[green]{h.BufferHitPercent:0.0}%[/]";

            // The area worth showing is the fullest fixed-size one; failing that, the fullest of all.
            var fullest = h.Areas.Where(a => !a.CanGrow).OrderByDescending(a => a.PercentUsed).FirstOrDefault()
                          ?? h.Areas.OrderByDescending(a => a.PercentUsed).FirstOrDefault();

            // The colour follows precedence: critical, then warning, then growable (grey with
            // "(grows)"), then green. A growable area is only chosen when no fixed-size area
            // exists. For example, a fixed area at 40% and a growable one at 90% shows the fixed
            // 40%, and no areas at all gives a grey dash.
            var areaCell = fullest is null
                ? "[grey]—[/]"
                : fullest.IsCritical
                    ? $"[red]{fullest.Name.EscapeMarkup()} {fullest.PercentUsed:0.0}%[/]"
                    : fullest.IsWarning
                        ? $"[yellow]{fullest.Name.EscapeMarkup()} {fullest.PercentUsed:0.0}%[/]"
                        : fullest.CanGrow
                            ? $"[grey]{fullest.Name.EscapeMarkup()} {fullest.PercentUsed:0.0}% (grows)[/]"
                            : $"[green]{fullest.Name.EscapeMarkup()} {fullest.PercentUsed:0.0}%[/]";

            // Cells are added in column order. BI size goes through FormatBytes, and after-imaging
            // shows as green "on" or yellow "off".
            table.AddRow(
                h.DatabaseName,
                users,
                hit,
                h.LockEntries.ToString(),
                CommandHelpers.FormatBytes(h.BeforeImageBytes),
                h.AfterImagingEnabled ? "[green]on[/]" : "[yellow]off[/]",
                areaCell);
        }

        // The table is written before the verdict lines, so each area warning appears beneath the
        // row it belongs to.
        AnsiConsole.Write(table);

        // The verdicts, spelled out underneath.
        foreach (var db in results.Where(r => r.Reachable))
        {
            // Only reachable databases reach this loop. Critical areas get a red cross and the
            // advice to add an extent; warning areas get a yellow line with the same used-of-total
            // byte figures.
            foreach (var area in db.AreasOfConcern)
            {
                AnsiConsole.MarkupLine(area.IsCritical
                    ? $"  [red]✗ {db.DatabaseName} / {area.Name.EscapeMarkup()} is {area.PercentUsed:0.0}% full " +
                      $"({CommandHelpers.FormatBytes(area.UsedBytes)} of {CommandHelpers.FormatBytes(area.TotalBytes)}) — add an extent[/]"
                    : $"  [yellow]⚠ {db.DatabaseName} / {area.Name.EscapeMarkup()} is {area.PercentUsed:0.0}% full " +
                      $"({CommandHelpers.FormatBytes(area.UsedBytes)} of {CommandHelpers.FormatBytes(area.TotalBytes)})[/]");
            }
        }

        // These counts only feed the summary lines; the exit code is decided separately below.
        var unreachable = results.Count(r => !r.Reachable);
        var thinBuffers = results.Count(r => r.BufferHitIsLow);
        var noAfterImaging = results.Count(r => r.Reachable && !r.AfterImagingEnabled);

        AnsiConsole.WriteLine();
        // The threshold stated in the message is text only; the count comes from BufferHitIsLow as
        // DatabaseHealth sets it.
        if (thinBuffers > 0)
            AnsiConsole.MarkupLine($"[yellow]⚠ {thinBuffers} database(s) below a 95% buffer hit ratio — the buffer pool (-B) is likely undersized.[/]");
        if (noAfterImaging > 0)
            AnsiConsole.MarkupLine($"[yellow]⚠ After-imaging is off on {noAfterImaging} database(s): recovery is limited to the last backup, " +
                                   $"with no roll-forward.[/]");

        // An unreachable database has NO verdict — say so, instead of reporting no concerns.
        if (unreachable > 0)
        {
            // Unreachable databases override every other outcome. Even with no critical areas the
            // command exits 1, because a database that couldn't be read gives no verdict.
            AnsiConsole.MarkupLine($"[red]✗ {unreachable} database(s) could not be read.[/]");
            AnsiConsole.MarkupLine("[grey]Check 'status' for the brokers, and 'creds status' — the probe needs a DB login.[/]");
            return 1;                                                // the box can't answer — don't report a clean bill
        }

        // With every database reachable, exit 1 depends only on critical areas. Warnings, thin
        // buffers and missing after-imaging are reported but still exit 0.
        return results.Any(r => r.Areas.Any(a => a.IsCritical)) ? 1 : 0;
    }

    /// <summary>
    /// Prints the catalog's help for a command path: summary, usage, subcommands, options, notes
    /// and a closing line. It returns 0 when printed, 1 for an unknown path, and an empty path
    /// falls back to the general help.
    /// </summary>
    private static int ShowCommandHelp(HelpRequest request)
    {
        // No command at all → the lifecycle summary.
        if (request.Path.Count == 0)
            return ShowHelp();

        // Resolve maps the words of the path to a catalog entry. On null, only the first word is
        // named in the error, and the general help follows so the operator sees valid commands.
        var entry = CommandHelpCatalog.Resolve(request.Path);
        if (entry is null)
        {
            AnsiConsole.MarkupLine($"[red]Unknown command: {Markup.Escape(request.Path[0])}[/]");
            ShowHelp();
            return 1;
        }

        // Every catalog string goes through Markup.Escape, so usage text with square brackets,
        // such as optional arguments, prints literally instead of breaking the markup parser.
        AnsiConsole.MarkupLine($"[bold]dalrofen-dba {Markup.Escape(entry.Path)}[/] — {Markup.Escape(entry.Summary)}");
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine($"[bold]Usage:[/] dalrofen-dba {Markup.Escape(entry.Usage)}");

        // Subcommands are looked up by the entry's path. Each is shown by its last word, so a
        // subcommand whose Words are ["setup","firewall"] lists as "firewall".
        var subcommands = CommandHelpCatalog.Subcommands(entry.Path);
        if (subcommands.Count > 0)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[bold]Subcommands:[/]");
            // A borderless, headerless two-column table keeps the names and summaries aligned
            // without drawing a grid.
            var subTable = new Table().Border(TableBorder.None).HideHeaders().AddColumn("").AddColumn("");
            foreach (var sub in subcommands)
                subTable.AddRow($"[cyan]{Markup.Escape(sub.Words[^1])}[/]", Markup.Escape(sub.Summary));
            AnsiConsole.Write(subTable);
            AnsiConsole.MarkupLine($"[grey]Run [cyan]dalrofen-dba {Markup.Escape(entry.Path)} <subcommand> --help[/] for its options.[/]");
        }

        // The property pattern skips the section when Options is null or empty alike; Notes below
        // follow the same rule.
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
        // The closing line depends on HasMutation: mutating commands are told they only preview
        // until --execute, and the rest are called read-only.
        AnsiConsole.MarkupLine(entry.HasMutation
            ? "[yellow]Previews by default — nothing changes until --execute (-x) is added.[/]"
            : "[grey]Read-only unless a subcommand says otherwise.[/]");
        AnsiConsole.MarkupLine("[grey]Also: --quiet/-q, --log-file <path|dir>, --no-log. Help never touches a database.[/]");
        return 0;
    }

    // ── setup ────────────────────────────────────────────────────────────

    private static async Task<int> RunSetupAsync(IServiceProvider services, string[] args)
    {
        // With no arguments the action is "help", which falls to the default branch. Lower-casing
        // lets "Generate" or "FW" match.
        var action = args.FirstOrDefault()?.ToLowerInvariant() ?? "help";

        // Each handler gets args[1..] with the action word removed. Validate takes no arguments,
        // so anything after "validate" is ignored.
        switch (action)
        {
            case "generate" or "gen":
                return await SetupGenerateAsync(services, args[1..]);
            case "wizard":
                return await SetupWizardAsync(services, args[1..]);
            case "validate" or "check":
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
        // The preview branch below ends by telling the operator to add --execute, so a run without
        // the flag takes the dry-run path.
        var dryRun = CommandHelpers.IsDryRun(args);
        // Without --output, files go under the current working directory. All displayed paths are
        // made relative to this root.
        var outputRoot = CommandHelpers.ParseFlag(args, "--output", "-o") ?? Directory.GetCurrentDirectory();

        // The generated .pf files carry no credentials unless a dev-only flag explicitly asks to embed them.
        var embedCredentials = args.Any(a => a is "--with-credentials" or "--embed-credentials" or "--dev");
        // Credentials are omitted unless one of the three dev flags is present; the generator
        // receives this value.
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
            // This only warns and does not refuse; the check runs only when credentials are being
            // embedded.
            if (IsNetworkPath(outputRoot))
                AnsiConsole.MarkupLine($"[red]  Output path [yellow]{outputRoot.EscapeMarkup()}[/] looks like a network share — this would expose the password to every client. Reconsider.[/]");
        }

        await AnsiConsole.Status().Spinner(Spinner.Known.Dots).StartAsync("Discovering environment...", async _ =>
        {
            // The delay only keeps the spinner on screen; the real environment resolution happens
            // after it, outside the spinner.
            await Task.Delay(200); // Give spinner time to show
        });

        // Without an environment there is nothing to generate for, so the command exits 1 before
        // any sizing or file work.
        var environment = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (environment is null) return 1;

        // ── broker sizing overrides ─────────────────────────────
        // The tuning flags are parsed up front so a bad value aborts before anything is written.
        if (!ApplyBrokerFlagOverrides(configManager, args, out var brokerOverlay, out var flagError))
        {
            // The error is escaped because it quotes the operator's own flag value, which may
            // contain square brackets.
            AnsiConsole.MarkupLine($"[red]{flagError.EscapeMarkup()}[/]");
            return 1;
        }

        // The cluster comes from the configuration, not from the discovered environment.
        var cluster = configManager.BuildCluster();
        // The sizing table is shown from the already overridden config in both dry and real runs,
        // so the preview matches what will be written.
        ShowBrokerSizing(cluster, configManager);

        // The executable path is kept only when its file name starts with ObservabilityProduct,
        // compared case-insensitively. Otherwise the generator receives null.
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath)
            || !Path.GetFileName(processPath).StartsWith(ObservabilityProduct, StringComparison.OrdinalIgnoreCase))
        {
            processPath = null;
        }

        // GetService returns null when no CredentialResolver is registered, and the generator is
        // constructed with that null as it stands.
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
            // Nothing is written in this branch: the preview returns path and content pairs, and
            // the table reports each one's relative path and content length.
            var preview = generator.GetPreview(outputRoot);
            AnsiConsole.WriteLine();

            var previewTable = new Table()
                .Title("[bold yellow]Files That Would Be Generated[/]")
                .AddColumn("File")
                .AddColumn("Size");

            foreach (var (path, content) in preview)
            {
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
            // Generation and its result table both run inside the spinner callback, so the list
            // prints once the files exist.
            await AnsiConsole.Status().Spinner(Spinner.Known.Dots).StartAsync("Generating configuration files...", async ctx =>
            {
                var result = await generator.GenerateAllAsync(outputRoot);

                ctx.Status("Done!");
                // The short pause lets "Done!" show before the table replaces the spinner.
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
            // A failed save exits 1 even though the files were already written. A null overlay,
            // meaning no sizing flags were given, prints a note and counts as success.
            if (!await TrySaveBrokerOverlayAsync(services, configManager, brokerOverlay)) return 1;
        }

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[bold]Next steps:[/]");
        // Shown in both modes, including a dry run where the folder may not exist yet.
        AnsiConsole.MarkupLine($"  1. Review generated files in [cyan]{Path.Combine(outputRoot, "setup").EscapeMarkup()}[/]");
        AnsiConsole.MarkupLine("  2. Run [bold cyan]dalrofen-dba start[/] to start all databases");
        AnsiConsole.MarkupLine("  3. Run [bold cyan]dalrofen-dba status[/] to verify brokers are running");
        return 0;
    }
    /// <summary>
    /// setup wizard — the guided first setup of a host: sizing → generate → credential → shortcuts
    /// → ports → firewall → keygen. Every step previews first (<see cref="PreviewThenExecuteAsync"/>)
    /// and can be skipped; nothing runs that the operator has not seen.
    /// </summary>
    private static async Task<int> SetupWizardAsync(IServiceProvider services, string[] args)
    {
        // Each step asks questions, so redirected input or a non-interactive console stops at once
        // and lists the manual commands instead.
        if (Console.IsInputRedirected || !AnsiConsole.Profile.Capabilities.Interactive)
        {
            AnsiConsole.MarkupLine("[red]setup wizard needs an interactive terminal.[/]");
            AnsiConsole.MarkupLine("[grey]Run the steps one by one instead: setup generate, creds set, setup shortcuts, setup ports reserve, setup firewall add, setup keygen.[/]");
            return 1;
        }

        // Ask for Administrator once, up front, so the ports and firewall steps do not each raise a
        // prompt. With --no-elevate the elevated steps simply fail on their own.
        if (OperatingSystem.IsWindows() && !args.Contains("--no-elevate") && !CommandHelpers.IsElevated())
        {
            // The elevation request carries the full command line, "setup wizard" plus the
            // original arguments. A non-null result becomes this process's exit code; null means
            // carry on here.
            var rc = CommandHelpers.EnsureElevated("setup wizard", ["setup", "wizard", .. args]);
            if (rc != null) return rc.Value;
        }

        // The environment supplies DalrofenRoot, which step 2 passes to generate as --output.
        var environment = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (environment is null) return 1;
        var configManager = services.GetRequiredService<ConfigManager>();

        AnsiConsole.Write(new Rule("[bold cyan]Setup Wizard[/]").RuleStyle("grey"));
        WizardNotice("Each step shows a preview first and then asks before anything changes. Any step can be skipped.");
        if (!OperatingSystem.IsWindows())
            WizardNotice("Not on Windows: the ports and firewall steps need Administrator on the Windows host and are refused here.");

        // The constant only labels the prompts ("Step 3/7"). Every Offer defaults to yes, so
        // pressing Enter accepts a step.
        const int steps = 7;
        bool Offer(int n, string what) =>
            AnsiConsole.Confirm($"[bold]Step {n}/{steps}[/] — {Markup.Escape(what)}?", true);

        // 1. Sizing: the licensed user count and the secondary broker drive -n/-Mn/-Mpb/-Ma.
        var sizing = new List<string>();
        if (Offer(1, "Size the brokers (licensed users, secondary SQL broker)"))
        {
            // The prompt defaults to the configured user count, or 30 when the config has no
            // cluster section.
            var current = configManager.Config.Cluster?.Users ?? 30;
            while (true)
            {
                // The loop asks again until the answer passes. "0" fails ParseIntAtLeast's minimum
                // of 1, and a value above MaxTotalUsers fails the licence check. An empty error is
                // taken to mean a parsed value exists.
                var raw = AnsiConsole.Ask("Licensed concurrent users", current.ToString());
                var error = "";
                var users = ParseIntAtLeast("--users", raw, 1, ref error);
                if (users is > ServerCalculator.MaxTotalUsers)
                    error = $"--users {users} is above the licensed maximum of {ServerCalculator.MaxTotalUsers}.";
                if (error.Length == 0) { sizing.AddRange(["--users", users!.Value.ToString()]); break; }
                AnsiConsole.MarkupLine($"[red]{Markup.Escape(error)}[/]");
            }
            // This defaults to the configured setting, or on when no cluster section exists.
            var secondary = AnsiConsole.Confirm("Run a secondary SQL broker for integrations?",
                configManager.Config.Cluster?.SecondaryBroker ?? true);
            // The answers become flags for step 2, for example
            // ["--users","40","--secondary","on"]. If step 1 is skipped the list stays empty, and
            // generate runs without --save.
            sizing.AddRange(["--secondary", secondary ? "on" : "off"]);
            WizardNotice("The sizing is applied by the next step and saved to the site overlay when it executes.");
        }

        // 2. Generate the client .pf/.ini/.bat files into the site, remembering the sizing.
        if (Offer(2, "Generate the client configuration files") &&
            !await PreviewThenExecuteAsync(["setup", "generate", "--output", environment.DalrofenRoot, .. sizing],
                sizing.Count > 0 ? ["--save"] : null))
            return 1;

        // 3. The database credential. 'creds set' writes at once, so the preview is the status.
        if (Offer(3, "Store the database credential"))
        {
            // 'creds set' writes immediately, so the current status is shown first as the preview.
            await RunCommandAsync(["creds", "status"]);
            // The wizard stops with exit 1 only when the operator chose to set the credential, the
            // command failed, and the operator declined to continue. Declining to set at all moves
            // straight on.
            if (AnsiConsole.Confirm("Set the credential now?", false)
                && await RunCommandAsync(["creds", "set"]) != 0
                && !AnsiConsole.Confirm("[red]That step reported a problem.[/] Continue the wizard anyway?", false))
                return 1;
        }

        // 4-7. The rest preview and execute alike.
        if (Offer(4, "Create the desktop shortcuts") && !await PreviewThenExecuteAsync(["setup", "shortcuts"]))
            return 1;
        // Steps 4 to 7 share a pattern: declining skips the step, while a false result from
        // PreviewThenExecuteAsync ends the wizard with exit 1. The ports step runs before the
        // firewall step.
        if (Offer(5, "Reserve the broker ports from WinNAT") && !await PreviewThenExecuteAsync(["setup", "ports", "reserve"]))
            return 1;
        if (Offer(6, "Open the broker ports in Windows Firewall") && !await PreviewThenExecuteAsync(["setup", "firewall", "add"]))
            return 1;
        // Like --save for generate, "--deploy" is passed as the second argument to
        // PreviewThenExecuteAsync; how it is applied is up to that method.
        if (Offer(7, "Generate the licence validation key") && !await PreviewThenExecuteAsync(["setup", "keygen"], ["--deploy"]))
            return 1;

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[green]✓ Setup wizard finished.[/]");
        // The wizard never starts the brokers itself; it ends by pointing to validate and then to
        // start with --execute.
        WizardNotice("Next: 'dalrofen-dba setup validate', then 'dalrofen-dba start --execute'.");
        return 0;
    }

    /// <summary>
    /// setup validate — the configuration checks (<see cref="ConfigManager.Validate"/>), the
    /// resolved environment's checks (<see cref="DalrofenEnvironment.Validate"/>) and the cluster's
    /// config issues. Exit 1 when anything is reported.
    /// </summary>
    private static async Task<int> SetupValidateAsync(IServiceProvider services)
    {
        // Resolving the environment may load the configuration. Its null result isn't returned
        // early here, because it is reported as an issue below.
        var configManager = services.GetRequiredService<ConfigManager>();
        // Resolving loads the configuration; an unresolved environment is itself reported below.
        var environment = await CommandHelpers.ResolveEnvironmentAsync(services);
        // If nothing has loaded the configuration yet, it is loaded explicitly so Validate checks
        // real settings.
        if (configManager.LoadedFrom is null) await configManager.LoadAsync();

        AnsiConsole.Write(new Rule("[bold cyan]Setup — Validate[/]").RuleStyle("grey"));

        // Validate returns a mutable list, which collects the config issues, the environment's
        // issues or a single unresolved-environment message, and the cluster's issues.
        var issues = configManager.Validate();
        if (environment is null)
            issues.Add("The environment could not be resolved — 'dalrofen-dba discover' shows what was found.");
        else
            issues.AddRange(environment.Validate());
        issues.AddRange(CommandHelpers.ResolveCluster(services).ConfigIssues);

        if (issues.Count == 0)
        {
            AnsiConsole.MarkupLine("[green]✓ Configuration is valid.[/]");
            return 0;
        }

        // Two sources can report the same text, so the lines and the count are both de-duplicated.
        // Two identical messages print once and count as "1 issue(s)".
        foreach (var issue in issues.Distinct())
            AnsiConsole.MarkupLine($"  [red]✗[/] {Markup.Escape(issue)}");
        AnsiConsole.MarkupLine($"[red]{issues.Distinct().Count()} issue(s) found.[/] [grey]'setup config path' shows which files are in use.[/]");
        return 1;
    }

    /// <summary>
    /// Applies the broker sizing flags of <c>setup generate</c> to the in-memory configuration and
    /// collects them as a cluster overlay for <c>--save</c> (null when no flag was given). A bad
    /// value, or more users than the licence cap, returns false with <paramref name="error"/> set
    /// and changes nothing.
    /// </summary>
    internal static bool ApplyBrokerFlagOverrides(ConfigManager configManager, string[] args, out JsonObject? overlay, out string error)
    {
        // The overlay stays null on error or when no flag is given. A caller like --save can then
        // tell "nothing to remember" apart from a real overlay.
        overlay = null;
        var cluster = new JsonObject();
        // Every flag is validated into the JsonObject before the config is touched, so a bad value
        // leaves the in-memory configuration unchanged.
        error = ReadBrokerFlags(args, cluster) ?? "";
        // There are three outcomes: an error returns false; no flags returns true with a null
        // overlay; valid flags fall through to be applied.
        if (error.Length > 0 || cluster.Count == 0) return error.Length == 0;

        // Every value is valid: apply them together.
        var config = configManager.Config.Cluster ??= new DatabaseClusterConfig();
        // Only keys that were given are applied, so unspecified settings keep their configured
        // values. The ??= above creates the cluster section when the config had none.
        if (cluster["users"] is { } u) config.Users = u.GetValue<int>();
        if (cluster["primaryServerType"] is { } t) config.PrimaryServerType = t.GetValue<string>();
        if (cluster["secondaryBroker"] is { } b) config.SecondaryBroker = b.GetValue<bool>();
        if (cluster["secondaryReserve"] is { } r) config.SecondaryReserve = r.GetValue<int>();
        if (cluster["secondaryMpb"] is { } m) config.SecondaryMpb = m.GetValue<int>();
        if (cluster["secondaryMa"] is { } a) config.SecondaryMa = a.GetValue<int>();

        // The same JsonObject becomes the overlay, shaped like
        // {"cluster":{"users":40,"secondaryBroker":true}}, so the saved keys match exactly what
        // was applied.
        overlay = new JsonObject { ["cluster"] = cluster };
        return true;
    }

    /// <summary>Reads the sizing flags into <paramref name="cluster"/> under the overlay's keys; returns the first problem, or null.</summary>
    private static string? ReadBrokerFlags(string[] args, JsonObject cluster)
    {
        // The local functions write to this variable, and the checks read it after each call to
        // find the first problem.
        var error = "";

        // A flag given without a value is an error, not a silent default.
        string? Value(string flag, string? shortFlag = null)
        {
            var value = CommandHelpers.ParseFlag(args, flag, shortFlag);
            // When ParseFlag finds no value but the flag is present, for example "--users" as the
            // last argument, this is recorded as an error instead of leaving the setting
            // unchanged.
            if (value is null && (args.Contains(flag) || (shortFlag != null && args.Contains(shortFlag))))
                error = $"{flag} needs a value.";
            return value;
        }

        bool Number(string flag, string? shortFlag, int min, string key)
        {
            // Number returns true when the flag is absent, and false for a missing value or a
            // failed parse (the error is already set). A valid number is stored under the overlay
            // key as an int.
            var raw = Value(flag, shortFlag);
            if (raw is null) return error.Length == 0;
            var parsed = ParseIntAtLeast(flag, raw, min, ref error);
            if (parsed is null) return false;
            cluster[key] = parsed.Value;
            return true;
        }

        // Users are checked first, and each check returns at its first problem, so only one error
        // is ever reported.
        if (!Number("--users", "-u", 1, "users")) return error;
        // The licence caps concurrent users; more is refused, never silently trimmed.
        if (cluster["users"]?.GetValue<int>() is int users && users > ServerCalculator.MaxTotalUsers)
            return $"--users {users} is above the licensed maximum of {ServerCalculator.MaxTotalUsers} concurrent users.";

        // The value is upper-cased before the check, so "sql" is accepted and stored as "SQL".
        var primaryType = Value("--primary-type")?.ToUpperInvariant();
        if (error.Length > 0) return error;
        if (primaryType is not null)
        {
            if (primaryType is not ("BOTH" or "4GL" or "SQL"))
                return $"Invalid --primary-type value '{primaryType}'. Use BOTH, 4GL or SQL.";
            cluster["primaryServerType"] = primaryType;
        }

        // The value is lower-cased, so "ON" or "Off" are accepted and stored as a boolean.
        var secondary = Value("--secondary")?.ToLowerInvariant();
        if (error.Length > 0) return error;
        if (secondary is not null)
        {
            if (secondary is not ("on" or "off"))
                return $"Invalid --secondary value '{secondary}'. Use on or off.";
            cluster["secondaryBroker"] = secondary == "on";
        }
        // This runs after --secondary, so "--secondary on --no-secondary" ends with the secondary
        // broker off, whatever the order on the command line.
        if (args.Contains("--no-secondary")) cluster["secondaryBroker"] = false;

        // The minimums are 0 for the reserve and 1 for -Mpb and -Ma. The || short-circuits, so
        // parsing stops at the first failing flag.
        if (!Number("--secondary-reserve", null, 0, "secondaryReserve")
            || !Number("--secondary-mpb", null, 1, "secondaryMpb")
            || !Number("--secondary-ma", null, 1, "secondaryMa"))
            return error;
        return null;
    }

    /// <summary>The broker sizing each database will be generated with, and any sizing issue.</summary>
    private static void ShowBrokerSizing(DatabaseCluster cluster, ConfigManager configManager)
    {
        // A missing cluster section falls back to a default config, so the sizing explanation can
        // always be printed.
        var c = configManager.Config.Cluster ?? new DatabaseClusterConfig();
        var plan = ServerCalculator.Calculate(c.Users, c.SecondaryBroker, c.SecondaryReserve, c.SecondaryMpb, c.SecondaryMa);
        AnsiConsole.MarkupLine($"[grey]Sizing:[/] {Markup.Escape(plan.Explanation)}");

        var table = new Table()
            .AddColumn("Database").AddColumn("Type").AddColumn("Port").AddColumn("-n")
            .AddColumn("-Mn").AddColumn("-Mpb").AddColumn("-Ma").AddColumn("Secondary (port -Mpb/-Ma)");
        // Rows follow the startup order. The last column is grey "off" when a database has no SQL
        // broker config; otherwise it shows the SQL port and -Mpb/-Ma, so port 20000 with 2
        // servers of 5 clients reads "20000 2/5".
        foreach (var db in cluster.StartupOrder())
        {
            var p = db.BrokerConfig;
            var s = db.SqlBrokerConfig;
            table.AddRow(db.Name, p.ServerType.ToServerTypeArg(), db.FourGLPort.ToString(), p.MaxUsers.ToString(),
                p.MaxServers.ToString(), p.MaxBrokerServers.ToString(), p.MaxClientsPerServer.ToString(),
                s is null ? "[grey]off[/]" : $"{db.SqlPort} {s.MaxBrokerServers}/{s.MaxClientsPerServer}");
        }
        // After the table, only the Validate messages mentioning -Mpb or -Mn are shown, as yellow
        // warnings; they don't stop generation.
        AnsiConsole.Write(table);

        // The same sizing rules 'setup validate' applies (reserve vs -Mpb × -Ma, -Mn cover).
        foreach (var issue in configManager.Validate().Where(i => i.Contains("-Mpb") || i.Contains("-Mn")))
            AnsiConsole.MarkupLine($"[yellow]⚠ {Markup.Escape(issue)}[/]");
    }

    /// <summary>
    /// <c>--save</c>: merges the broker flags into the site overlay. Nothing to save is not a
    /// failure; access denied is reported plainly and returns false.
    /// </summary>
    private static async Task<bool> TrySaveBrokerOverlayAsync(IServiceProvider services, ConfigManager configManager, JsonObject? overlay)
    {
        // No flags means nothing to merge, so the method reports it and succeeds without touching
        // the overlay file.
        if (overlay is null)
        {
            AnsiConsole.MarkupLine("[grey]--save: no broker flags were given — nothing to remember.[/]");
            return true;
        }

        // This path is only used in the messages; SaveLocalOverlayAsync is not given it and
        // chooses where to write by itself.
        var path = SiteStatePaths.LocalOverlayPath();
        try
        {
            // Only UnauthorizedAccessException is handled, by printing the path and message and
            // returning false; any other exception passes up to the caller.
            await configManager.SaveLocalOverlayAsync(overlay);
            AnsiConsole.MarkupLine($"[green]✓ Broker flags saved to {path.EscapeMarkup()}[/]");
            return true;
        }
        catch (UnauthorizedAccessException ex)
        {
            AnsiConsole.MarkupLine($"[red]✗ Cannot write the site overlay at {path.EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine("[grey]Access denied — re-run this command from an elevated shell.[/]");
            AnsiConsole.MarkupLine($"[grey]({Markup.Escape(ex.Message)})[/]");
            return false;
        }
    }

    /// <summary>A UNC path or a drive mapped to a network share.</summary>
    private static bool IsNetworkPath(string path) => NetworkPath.IsNetwork(path);
}
