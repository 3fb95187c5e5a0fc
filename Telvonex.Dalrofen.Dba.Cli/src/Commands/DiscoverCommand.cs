using System.Text.Json.Nodes;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Discovery;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli.Commands;

internal sealed class DiscoverCommand : ICommandHandler
{
    public async Task<int> ExecuteAsync(IServiceProvider services, string[] args)
    {
        var oeService = services.GetRequiredService<OeDiscoveryService>();
        var dalrofenService = services.GetRequiredService<DalrofenDiscoveryService>();
        var configManager = services.GetRequiredService<ConfigManager>();

        // The configuration must be loaded before the subcommand dispatch below, because both the
        // database and script branches and the pinned-DLC check read configManager.Config.
        await configManager.LoadAsync();

        // Subcommand names match case-insensitively, and the subcommand word is stripped before
        // its own flags are parsed. Any other first argument falls through to environment
        // discovery.
        if (args.Length > 0 && string.Equals(args[0], "databases", StringComparison.OrdinalIgnoreCase))
            return await DiscoverDatabasesAsync(services, configManager, args.Skip(1).ToArray());
        if (args.Length > 0 && string.Equals(args[0], "scripts", StringComparison.OrdinalIgnoreCase))
            return await DiscoverScriptsAsync(services, args.Skip(1).ToArray());

        AnsiConsole.Write(
            new Rule("[bold cyan]Dalrofen DBA — Discovery[/]")
                .RuleStyle("grey"));

        AnsiConsole.WriteLine();

        // The spinner only waits a fixed 300 ms and does no searching itself. The real discovery
        // runs right after it.
        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .StartAsync("Searching for OpenEdge installation...", async _ => await Task.Delay(300));

        var oeResult = await oeService.DiscoverAsync();
        var configuredDlc = configManager.Config.Environment?.DlcPath;
        // Pinning needs both a non-blank configured path and a valid install there. A stale or
        // mistyped environment.dlcPath falls back to the ranked best candidate instead of pinning
        // a dead path.
        var pinned = !string.IsNullOrWhiteSpace(configuredDlc) && OeDiscoveryService.IsValidOeInstall(configuredDlc);

        // Exactly one installation exists for the whole environment. When the
        // configuration pins one, display that authoritative choice instead of
        // the candidate ranking, which may deliberately report a newer ignored
        // installation elsewhere on the machine.
        var bestDlc = pinned ? configuredDlc! : oeResult.BestDlcPath;

        var oeTable = new Table()
            .Title("[bold]OpenEdge Installation[/]")
            .AddColumn("Source")
            .AddColumn("Path")
            .AddColumn("Version")
            .AddColumn("Use");

        var displayedCandidates = oeResult.Candidates
            .Select(c => (c.Source.ToString(), c.DlcPath))
            .ToList();

        // The pinned path is added as its own row only when the discovery ranking did not already
        // list it. Without this, a configuration pinning an install no probe finds would show no
        // active row at all.
        if (pinned && !displayedCandidates.Any(item =>
            string.Equals(item.DlcPath, configuredDlc, StringComparison.OrdinalIgnoreCase)))
        {
            // Inserted at index 0 so the authoritative choice is listed first, above the ranked
            // candidates.
            displayedCandidates.Insert(0, ("Configured", configuredDlc!));
        }

        if (displayedCandidates.Count == 0)
        {
            oeTable.AddRow("[red]Not found[/]", "[red]—[/]", "—", "[red]✗[/]");
        }
        else
        {
            foreach (var (source, dlcPath) in displayedCandidates)
            {
                var isBest = string.Equals(dlcPath, bestDlc, StringComparison.OrdinalIgnoreCase);
                var sourceLabel = pinned &&
                    string.Equals(dlcPath, configuredDlc, StringComparison.OrdinalIgnoreCase)
                        ? "Configured"
                        : source;
                // ReadVersion may return null for a path without readable version information.
                // Such a path still gets a row, shown as "unknown".
                var version = OePathValidator.ReadVersion(dlcPath) ?? "unknown";

                // A row is active only when its path equals the pinned or best-ranked path,
                // compared case-insensitively, so a configured path that differs only in case
                // still shows as active.
                var state = isBest ? "[green]● active[/]" : "[grey]ignored[/]";
                if (isBest)
                    oeTable.AddRow(
                        $"[green]{sourceLabel}[/]",
                        $"[green]{Markup.Escape(dlcPath)}[/]",
                        version,
                        state);
                else
                    oeTable.AddRow(
                        $"[grey]{sourceLabel}[/]",
                        $"[grey]{Markup.Escape(dlcPath)}[/]",
                        $"[grey]{version}[/]",
                        state);
            }
        }

        AnsiConsole.Write(oeTable);

        if (pinned)
            AnsiConsole.MarkupLine(
                "[grey]DLC pinned via [cyan]environment.dlcPath[/]; other installs are ignored.[/]");

        // Toolset completeness: the active installation must carry the whole
        // client + server inventory (server, autoedit geometry, tty clients,
        // schema-driving tools). It's enough that a DELETED chain process can
        // hold an OLD install alive — the directory delete touches zero file
        // locks — so what's on disk right now is the only reliable signal.
        if (!string.IsNullOrWhiteSpace(bestDlc))
        {
            // The inventory check runs only against the chosen install, never the ignored
            // candidates. It is skipped entirely when no install was found.
            var missing = OeDiscoveryService.InventoryBinaries(bestDlc).Where(b => !b.Present).ToList();
            if (missing.Count == 0)
            {
                AnsiConsole.MarkupLine(
                    "[green]✓ OpenEdge toolset complete[/] [grey](server, clients, prodict schema tools).[/]");
            }
            else
            {
                AnsiConsole.MarkupLine(
                    $"[yellow]⚠ {missing.Count} file(s) missing from the active install:[/]");
                foreach (var m in missing)
                    AnsiConsole.MarkupLine($"   [yellow]•[/] {Markup.Escape(m.Name)}");
                AnsiConsole.MarkupLine(
                    "[grey]Generated launchers and schema work that need them will warn until the OpenEdge client install is completed.[/]");
            }
        }

        AnsiConsole.WriteLine();

        var env = await dalrofenService.DiscoverAsync(bestDlc);
        // The source reported for DLC follows the same choice as bestDlc. A pinned path is
        // labelled Configuration even when the ranking also found it under another source.
        env.DlcDiscoverySource = pinned
            ? DiscoverySource.Configured
            : oeResult.BestCandidate?.Source ?? DiscoverySource.Unknown;

        var dalrofenTable = new Table()
            .Title("[bold]Dalrofen Environment[/]")
            .AddColumn("Setting")
            .AddColumn("Value")
            .AddColumn("Source");

        dalrofenTable.AddRow("DLC Path", Markup.Escape(env.DlcPath), env.DlcDiscoverySource.ToString());
        dalrofenTable.AddRow("Dalrofen Root", Markup.Escape(env.DalrofenRoot), env.DalrofenRootDiscoverySource.ToString());
        dalrofenTable.AddRow("DBA Path", Markup.Escape(env.DbaPath), "derived");
        dalrofenTable.AddRow("Setup Path", Markup.Escape(env.SetupPath), "derived");
        dalrofenTable.AddRow("DB Data Path", Markup.Escape(env.DbDataPath), "auto / well-known");
        dalrofenTable.AddRow("Backup Path", Markup.Escape(env.BackupPath), "derived");
        // The host every database advertises: as configured, or — when the
        // file says nothing — the same machine name _mprosrv binds when -H is
        // omitted, so the table matches what `start`/`startup` will actually
        // bring up rather than reporting "derived".
        var configuredHost = configManager.Config.Cluster?.Host;
        // A blank or whitespace cluster.host counts as unset, the same as a missing cluster
        // section.
        var effectiveHost = string.IsNullOrWhiteSpace(configuredHost)
            ? MachineInfo.BestAddress
            : configuredHost!;

        dalrofenTable.AddRow(
            "Broker Host", Markup.Escape(effectiveHost),
            string.IsNullOrWhiteSpace(configuredHost) ? "machine name (start binds this)" : "configured");

        AnsiConsole.Write(dalrofenTable);

        try
        {
            // The environment is passed as a clone, so the save can compare the discovered values
            // against what was loaded. A null result means nothing new was written, and it is
            // reported as such rather than as a failure.
            var managedPath = await configManager.SaveDiscoveredEnvironmentAsync(
                env, configManager.Config.Environment?.Clone());
            if (managedPath != null)
                AnsiConsole.MarkupLine(
                    $"[green]✓[/] Discovered paths saved to [cyan]{Markup.Escape(managedPath)}[/].");
            else
                AnsiConsole.MarkupLine(
                    "[grey]All discovered paths are already in the configuration.[/]");
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[yellow]⚠ Could not save the discovered paths: {Markup.Escape(ex.Message)}[/]");
        }

        var issues = env.Validate();
        if (issues.Count > 0)
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[yellow]Validation Issues:[/]");
            foreach (var issue in issues)
                AnsiConsole.MarkupLine($"  [yellow]•[/] {issue}");
        }
        else
        {
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[green]✓ Environment looks valid.[/]");
        }

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("Run [bold cyan]dalrofen-dba setup generate[/] to generate config files from this environment.");

        return 0;
    }

    /// <summary>
    /// <c>discover databases</c>: find Dalrofen databases on disk and write them into the JSON overlay.
    /// <list type="bullet">
    ///   <item>Scans the given folders (--path / -p, comma-separated) or
    ///     <c>environment.dbDataPath</c> plus, when [cluster] is already
    ///     configured, the folder of every configured database.</item>
    ///   <item>Infers the brokers from the oemanage-labelled OpenEdge
    ///     processes already running (the cluster is meant to be running),
    ///     with any start-all script and the broker log as corroboration.</item>
    ///   <item>Prints what it found; with --save writes
    ///     <c>cluster.databases.&lt;name&gt;</c> / <c>cluster.host</c> /
    ///     <c>environment.dbDataPath</c> into appsettings.local.json so the
    ///     gitignored overlay keeps per-host paths and ports off the shared,
    ///     committed config/appsettings.json (connection/auth stays central).</item>
    /// </list>
    /// </summary>
    private static async Task<int> DiscoverDatabasesAsync(
        IServiceProvider services, ConfigManager configManager, string[] args)
    {
        var pathArg = CommandHelpers.ParseFlag(args, "--path", "-p");
        var scriptPath = CommandHelpers.ParseFlag(args, "--from-script", "-s");
        var save = args.Any(a => a == "--save");
        var yes = args.Any(a => a == "--yes" || a == "-y");

        // An explicit --path replaces the default folders entirely rather than adding to them.
        // Commas and semicolons both split the list, and blank entries are dropped, so "a,,b"
        // gives two folders. Relative folders are made absolute, so a saved dbPath does not depend
        // on the directory a later run starts in.
        var folders = string.IsNullOrWhiteSpace(pathArg)
            ? DefaultScanFolders(configManager)
            : pathArg.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Path.GetFullPath).ToList();

        AnsiConsole.Write(new Rule("[bold cyan]Dalrofen DBA — Database Discovery[/]").RuleStyle("grey"));

        // This can be empty only when there is no --path and no configured data path or database
        // folder. The command exits 1 rather than scanning nothing.
        if (folders.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]No folder to scan.[/]");
            AnsiConsole.MarkupLine("[grey]Pass [cyan]--path <folder>[,<folder>...][/] or configure [cyan]environment.dbDataPath[/] first.[/]");
            return 1;
        }

        AnsiConsole.MarkupLine($"[grey]Scanning: {Markup.Escape(string.Join(", ", folders))}[/]");
        if (!string.IsNullOrWhiteSpace(scriptPath))
            AnsiConsole.MarkupLine($"[grey]Inferring ports from start script: {Markup.Escape(scriptPath)}[/]");
        AnsiConsole.WriteLine();

        var candidates = DatabaseDiscovery.ScanFolders(folders);
        if (candidates.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]No .db files found in the given folder(s).[/]");
            return 1;
        }

        // Ports first among the inference inputs: the cluster is meant to be
        // RUNNING when discovery runs, so the brokers' own oemanage-labelled
        // command lines are the authoritative, host-specific source. The
        // start-all script (each site names its own) and the broker log are
        // corroboration, and anything still unknown stays missing — the
        // missing port is the signal, a neighbouring block must never be
        // guessed into the configuration.
        var found = DatabaseDiscovery.Infer(candidates, scriptPath);

        // Exclude what's already configured — this command adds, it doesn't rewrite.
        await CommandHelpers.ResolveEnvironmentAsync(services);
        var cluster = CommandHelpers.ResolveCluster(services);

        var table = new Table()
            .Title("[bold]Databases found[/]")
            .AddColumn("Database")
            .AddColumn("4GL / SQL")
            .AddColumn("Source")
            .AddColumn("Path")
            .AddColumn("State");

        foreach (var d in found.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Whether a database counts as configured is decided by the resolved cluster's key
            // lookup, so name matching follows that dictionary's comparer.
            var configured = cluster.Databases.ContainsKey(d.Name);
            var ports = d.FourGLPort is > 0 ? $"{d.FourGLPort}" + (d.SqlPort is > 0 ? $" / {d.SqlPort}" : "") : "[red]—[/]";
            var state = configured ? "[green]configured[/]" : "[yellow]new[/]";
            if (d.Notes.Count > 0)
                state += $" [grey]({Markup.Escape(string.Join("; ", d.Notes))})[/]";
            table.AddRow(Markup.Escape(d.Name), ports, d.Source ?? "[grey]unknown[/]", Markup.Escape(d.DbPath), state);
        }

        AnsiConsole.Write(table);
        AnsiConsole.WriteLine();

        // Only databases with a positive 4GL port are added. A database without one is listed for
        // manual entry and never written with a guessed or zero port.
        var toAdd = found.Where(d => d.FourGLPort is > 0 && !cluster.Databases.ContainsKey(d.Name)).ToList();
        var notFound = found.Where(d => (d.FourGLPort is null or <= 0) && !cluster.Databases.ContainsKey(d.Name)).ToList();

        foreach (var nf in notFound)
            AnsiConsole.MarkupLine($"[yellow]⚠ {Markup.Escape(nf.Name)}: no port found (checked running brokers, the start script and the broker log) — set [cyan]cluster.databases.{nf.Name}.fourGLPort[/] by hand.[/]");

        if (toAdd.Count == 0)
        {
            AnsiConsole.MarkupLine(notFound.Count > 0
                ? "[yellow]Nothing to add automatically.[/]"
                : "[green]✓ Every discovered database is already configured.[/]");
            // The exit code is 1 when something still needs a port set by hand, even though
            // nothing failed, so scripts can detect incomplete discovery.
            return notFound.Count > 0 ? 1 : 0;
        }

        AnsiConsole.MarkupLine($"[yellow]{toAdd.Count} database(s) not configured here: {string.Join(", ", toAdd.Select(d => d.Name))}[/]");

        // Without --save the command only previews and exits 0. Writing always needs --save, plus
        // --yes or an interactive confirmation.
        if (!save)
        {
            AnsiConsole.MarkupLine("[grey]Preview only. Add [cyan]--save[/] to write them into the machine-local overlay ([cyan]cluster.databases[/]).[/]");
            return 0;
        }

        if (!yes && !AnsiConsole.Confirm($"Add {toAdd.Count} database(s) to this host's configuration?", defaultValue: true))
            return 0;

        var databases = new JsonObject();
        var dbDataPath = configManager.Config.Environment?.DbDataPath;
        foreach (var d in toAdd)
        {
            var entry = new JsonObject
            {
                ["fourGLPort"] = d.FourGLPort!.Value
            };
            if (d.SqlPort is > 0)
                entry["sqlPort"] = d.SqlPort.Value;
            // dbPath is written only when the database lives outside the configured data path.
            // Databases in that folder inherit it, which keeps the overlay minimal.
            var dir = Path.GetDirectoryName(d.DbPath);
            if (!string.IsNullOrWhiteSpace(dir) &&
                !string.Equals(dir, dbDataPath, StringComparison.OrdinalIgnoreCase))
                entry["dbPath"] = d.DbPath;
            if (d.Users is > 0)
                entry["users"] = d.Users.Value;
            // primaryServerType is omitted when it is 4GL, so only a non-default server type is
            // recorded.
            if (!string.IsNullOrWhiteSpace(d.PrimaryServerType) &&
                !string.Equals(d.PrimaryServerType, "4GL", StringComparison.OrdinalIgnoreCase))
                entry["primaryServerType"] = d.PrimaryServerType;
            // Per-site broker sizing: cluster.host is global, these two are not.
            var broker = new JsonObject();
            if (d.MaxBrokerServers is > 0)
                broker["maxBrokerServers"] = d.MaxBrokerServers.Value;
            if (d.MaxClientsPerServer is > 0)
                broker["maxClientsPerServer"] = d.MaxClientsPerServer.Value;
            if (broker.Count > 0)
                entry["broker"] = broker;
            // Keys are lowercased, so two found names differing only in case collapse to one
            // entry, and the later one wins.
            databases[d.Name.ToLowerInvariant()] = entry;
        }

        var overlay = new JsonObject
        {
            ["cluster"] = new JsonObject { ["databases"] = databases }
        };

        // The data path is set only when exactly one folder was scanned and none is configured.
        // With several folders there is no single correct value to pick.
        if (folders.Count == 1 &&
            string.IsNullOrWhiteSpace(configManager.Config.Environment?.DbDataPath))
        {
            overlay["environment"] = new JsonObject { ["dbDataPath"] = folders[0] };
        }

        try
        {
            // Only the overlay is written: new databases and possibly dbDataPath. Existing entries
            // were excluded above, so this adds rather than rewrites.
            await configManager.SaveLocalOverlayAsync(overlay);

            AnsiConsole.MarkupLine(
                $"[green]✓ Added {toAdd.Count} database(s) to [cyan]{Markup.Escape(Telvonex.Dalrofen.Dba.Core.SiteStatePaths.LocalOverlayPath())}[/].[/]");
            AnsiConsole.MarkupLine("[grey]Review the broker sizing with [cyan]dalrofen-dba start[/] (dry-run), then [cyan]dalrofen-dba status[/] after a real start.[/]");
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]✗ Could not save the discovered databases: {Markup.Escape(ex.Message)}[/]");
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// <c>discover scripts &lt;startall.bat&gt; [--shut &lt;shutall.bat&gt;]</c>:
    /// compare a legacy OpenEdge launcher script against the configured
    /// cluster. This is the ongoing-lock gate. The tool's forward direction
    /// (<c>discover databases --save</c>) pulls a <i>running</i> cluster into
    /// configuration; this one answers the conformance question a script still
    /// in use raises — does it start only databases this tool knows, and
    /// exactly on the configured ports? A difference is itemized rather than
    /// silently ignored, because an unmanaged database the script keeps
    /// starting is the drift the single orchestrator exists to end.
    ///
    /// The script is read, never executed. What it carries beyond membership —
    /// broker sizing, pre-start backups, post-stop holder verification —
    /// needs judgement against the tool's own doing, so this command names
    /// that review rather than claiming a verdict it cannot back.
    /// </summary>
    private static async Task<int> DiscoverScriptsAsync(IServiceProvider services, string[] args)
    {
        // The script path is the first argument that does not start with '-', with surrounding
        // quotes removed. This can pick up the value given after --shut if it is listed before the
        // script path.
        var startPath = args.FirstOrDefault(a => !a.StartsWith('-'))?.Trim('"');
        var shutPath = CommandHelpers.ParseFlag(args, "--shut", null)?.Trim('"');

        if (string.IsNullOrWhiteSpace(startPath))
        {
            AnsiConsole.MarkupLine("[yellow]Usage: dalrofen-dba discover scripts <startall.bat> [--shut <shutall.bat>][/]");
            return 1;
        }
        if (!File.Exists(startPath))
        {
            AnsiConsole.MarkupLine($"[red]✗ {Markup.Escape(startPath)} does not exist.[/]");
            return 1;
        }

        var startText = File.ReadAllText(startPath);
        var startDbs = LegacyStartScript.ParseStartDbCalls(startText);
        var startBrokers = LegacyStartScript.ParseBrokerLines(startText);

        var fromScript = new Dictionary<string, (int? FourGl, int? Sql)>(StringComparer.OrdinalIgnoreCase);
        // call :startdb entries seed the map first. Direct broker lines below then override the
        // port of their own kind.
        foreach (var (name, fourGl, sql) in startDbs)
            fromScript[name] = (fourGl, sql);
        // Direct broker lines confirm the same ports (the :startdb subroutine
        // generates exactly these lines), and they are the only place a port
        // is stated when a script hand-rolls its brokers.
        foreach (var b in startBrokers)
        {
            // Broker lines without a -db name cannot be tied to a database and are skipped.
            if (b.DatabaseName is not { } n)
                continue;
            // On a miss, existing is the default tuple, so both ports are null and the port of the
            // other kind stays unset.
            fromScript.TryGetValue(n, out var existing);
            fromScript[n] = b.IsSqlBroker
                ? (existing.FourGl, b.Port)
                : (b.Port, existing.Sql);
        }

        await CommandHelpers.ResolveEnvironmentAsync(services);
        var cluster = CommandHelpers.ResolveCluster(services);

        AnsiConsole.Write(new Rule("[bold cyan]Legacy Script — Conformance[/]").RuleStyle("grey"));
        AnsiConsole.MarkupLine($"[grey]Script: {Markup.Escape(startPath)}[/]");
        if (!string.IsNullOrWhiteSpace(shutPath))
        {
            AnsiConsole.MarkupLine($"[grey]Shutdown script: {Markup.Escape(shutPath)}[/]");
            if (File.Exists(shutPath))
            {
                // This is a plain text search: both words anywhere in the file count, even in
                // comments. It is a hint, not proof of a holder check.
                var shut = File.ReadAllText(shutPath);
                AnsiConsole.MarkupLine(
                    shut.Contains("holder", StringComparison.OrdinalIgnoreCase) &&
                    shut.Contains("proutil", StringComparison.OrdinalIgnoreCase)
                        ? "[green]✓[/] It verifies shutdown with proutil -C holder — the tool does the same after every stop."
                        : "[yellow]⚠ It does not check proutil -C holder after stopping; the tool verifies every stop itself.[/]");
            }
        }
        AnsiConsole.WriteLine();

        if (fromScript.Count == 0)
        {
            AnsiConsole.MarkupLine("[yellow]No databases or broker lines could be read from the script.[/]");
            AnsiConsole.MarkupLine("[grey]The shapes understood are `call :startdb <name> <4gl> <sql>` and direct _mprosrv lines with -db/-S.[/]");
            return 1;
        }

        var table = new Table()
            .Title("[bold]Script vs dalrofen-dba[/]")
            .AddColumn("Database")
            .AddColumn("Script")
            .AddColumn("Tool")
            .AddColumn("Difference");

        var differences = 0;
        foreach (var (name, ports) in fromScript.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            var scriptText = ports.FourGl is > 0
                ? $"{ports.FourGl}" + (ports.Sql is > 0 ? $" / {ports.Sql}" : "")
                : "[grey]—[/]";

            // A database the script starts but the tool does not manage counts as a difference,
            // and the row names the command that closes it.
            if (!cluster.Databases.TryGetValue(name, out var managed))
            {
                differences++;
                table.AddRow(Markup.Escape(name), scriptText, "[red]not managed[/]",
                    $"run 'discover databases --save' or add cluster.databases.{name}");
                continue;
            }

            var toolText = $"{managed.FourGLPort}" + (managed.SqlPort > 0 ? $" / {managed.SqlPort}" : "");
            // A port the script does not state counts as matching. A script SQL port matches only
            // when the tool configures an SQL broker on the same port, so a tool without an SQL
            // broker differs.
            var portsMatch =
                (ports.FourGl is not > 0 || ports.FourGl == managed.FourGLPort) &&
                (ports.Sql is not > 0 || (managed.SqlBrokerConfig != null && ports.Sql == managed.SqlPort));

            if (portsMatch)
            {
                table.AddRow(Markup.Escape(name), scriptText, toolText, "[green]match[/]");
            }
            else
            {
                differences++;
                table.AddRow(Markup.Escape(name), scriptText, toolText,
                    $"port differs — pin cluster.databases.{name}.fourGLPort/.sqlPort or update the script");
            }
        }

        // Databases the tool manages that this script never mentions — on a
        // phased migration this is the expected set (the script is being
        // retired and the new cluster owns them).
        foreach (var db in cluster.StartupOrder().Where(d => !fromScript.ContainsKey(d.Name)))
        {
            differences++;
            table.AddRow(Markup.Escape(db.Name), "[grey]—[/]", $"{db.FourGLPort} / {db.SqlPort}",
                "tool manages it; the script does not start it");
        }

        AnsiConsole.Write(table);
        AnsiConsole.WriteLine();

        if (differences == 0)
        {
            AnsiConsole.MarkupLine("[green]✓ The script and the tool agree:[/] every database the script starts is managed, on the same ports.");
            AnsiConsole.MarkupLine("[grey]This compared membership and ports only. Review the script's sizing, single-user handling and post-stop checks against the tool before retiring it — 'start' refuses a single-user-held database and every 'stop' verifies with proutil -C holder.[/]");
        }
        else
        {
            AnsiConsole.MarkupLine($"[yellow]{differences} difference(s) above.[/] Each row names what closes it; re-run after the change.");
        }

        // The exit code is 1 for any difference at all, including the expected set on a phased
        // migration.
        return differences == 0 ? 0 : 1;
    }

    /// <summary>The configured database data path first, then the folder of
    /// every configured database, without duplicates.</summary>
    private static List<string> DefaultScanFolders(ConfigManager configManager)
    {
        var folders = new List<string>();
        var dbDataPath = configManager.Config.Environment?.DbDataPath;
        if (!string.IsNullOrWhiteSpace(dbDataPath))
            folders.Add(dbDataPath);
        // A configured database without its own DbPath contributes the data path again. The
        // Distinct below removes such repeats, case-insensitively, and keeps first-seen order.
        foreach (var (_, db) in configManager.Config.Cluster?.Databases
                                  ?? new Dictionary<string, DatabaseConfig>())
        {
            var dir = string.IsNullOrWhiteSpace(db.DbPath)
                ? dbDataPath
                : Path.GetDirectoryName(db.DbPath);
            if (!string.IsNullOrWhiteSpace(dir))
                folders.Add(dir!);
        }

        return folders.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
