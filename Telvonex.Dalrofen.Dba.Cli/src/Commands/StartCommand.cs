/*
 * Implements the start command. It reads an optional database name and flags from the arguments,
 * resolves the environment and the cluster, and warns about broker ports that sit inside dynamic
 * Windows reservations. In dry-run mode it prints each broker command line it would run. Otherwise
 * it calls the process manager to start brokers. For all databases it then re-reads every port to
 * build a status table and a listening count; for one named database it starts the primary broker
 * and then its SQL broker when one is configured.
 */
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli.Commands;

internal sealed class StartCommand : ICommandHandler
{
    /// <summary>
    /// Pre-flight: warn when any broker's REAL ports fall inside a Windows/WinNAT
    /// DYNAMIC reserved range. Brokers bind those ports directly, so a reservation
    /// makes them fail to bind. We only warn here.
    /// <paramref name="dbName"/> scopes the check to one database, or all when null/"all".
    /// </summary>
    private static void WarnOnReservedPorts(DatabaseCluster cluster, string? dbName)
    {
        // The reserved ranges are read once and reused for every port check. An empty result means
        // there is nothing to compare against, so the method returns before looking up any
        // databases.
        var reserved = WindowsPortReservations.GetExcludedTcpRanges();
        if (reserved.Count == 0) return;

        // An unknown name gives an empty list rather than an error, so the warning stays silent
        // and the later steps report the bad name.
        var targets = (dbName is null || dbName == "all")
            ? cluster.StartupOrder().ToList()
            : new[] { cluster.Databases.GetValueOrDefault(dbName) }.Where(d => d != null).Cast<DatabaseInstance>().ToList();

        var conflicts = new List<string>();
        foreach (var db in targets)
        {
            // Each database adds up to two entries, one for the 4GL port and one for the SQL port.
            // For example, a database "sales" with 4GL port 5000 inside a reserved range yields
            // "sales 4GL 5000".
            if (WindowsPortReservations.IsDynamicallyReserved(db.FourGLPort, reserved))
                conflicts.Add($"{db.Name} 4GL {db.FourGLPort}");
            if (WindowsPortReservations.IsDynamicallyReserved(db.SqlPort, reserved))
                conflicts.Add($"{db.Name} SQL {db.SqlPort}");
        }
        if (conflicts.Count == 0) return;

        // This is output only. Control returns to ExecuteAsync, which goes on to start or preview
        // the brokers either way.
        AnsiConsole.MarkupLine("[bold red]⚠ Port reservation conflict — these brokers will fail to bind:[/]");
        foreach (var c in conflicts)
            AnsiConsole.MarkupLine($"   [red]•[/] {c} [grey](inside a dynamic Windows/WinNAT reserved range)[/]");
        AnsiConsole.MarkupLine("[yellow]Windows (Hyper-V/WSL/WinNAT) has dynamically reserved these ports. Reserve them[/]");
        AnsiConsole.MarkupLine("[yellow]persistently for Dalrofen (auto-elevates), then retry:[/]");
        AnsiConsole.MarkupLine("   [cyan]dalrofen-dba setup ports reserve[/]");
        AnsiConsole.WriteLine();
    }

    public async Task<int> ExecuteAsync(IServiceProvider services, string[] args)
    {
        // The first argument not starting with '-' is taken as the database name, lowercased, so
        // "start Sales --execute" gives "sales". When only flags are passed, the name is null,
        // which the code treats the same as "all".
        var dbName = args.FirstOrDefault(a => !a.StartsWith('-'))?.ToLowerInvariant();
        var isDry = CommandHelpers.IsDryRun(args);

        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        // Without an environment there is no bin path for the broker executable, so the command
        // stops with exit code 1.
        if (env is null) return 1;

        var cluster = CommandHelpers.ResolveCluster(services);
        // This path is only printed in the dry-run listing; the real start goes through the
        // process manager.
        var brokerExe = Path.Combine(env.BinPath, "_mprosrv.exe");

        // The check runs before the dry-run branch, so reservation conflicts appear in both modes.
        WarnOnReservedPorts(cluster, dbName);

        if (isDry)
        {
            AnsiConsole.Write(new Rule("[bold yellow]Start — Dry Run[/]").RuleStyle("yellow"));
            CommandHelpers.ShowDryRunBanner($"start{(dbName != null ? $" {dbName}" : "")}");

            // This uses the same selection rule as WarnOnReservedPorts: all databases in startup
            // order, or the single named one.
            var dbs = (dbName == null || dbName == "all")
                ? cluster.StartupOrder().ToList()
                : new[] { cluster.Databases.GetValueOrDefault(dbName) }.Where(d => d != null).Cast<DatabaseInstance>().ToList();

            // A count of zero covers both an unknown name and an empty cluster with "all". In each
            // case the dry run exits with 1.
            if (dbs.Count == 0) { AnsiConsole.MarkupLine($"[red]Unknown database: {dbName}[/]"); return 1; }

            AnsiConsole.MarkupLine("[bold yellow]Would execute:[/]");
            AnsiConsole.MarkupLine("[grey]Brokers advertise -H " + Markup.Escape(MachineInfo.BestAddress) + " so workstations can reach them. A 4GL client on this box must use that same name — a hostname-bound broker refuses loopback (127.0.0.1 / localhost). dalrofen-dba and the bridge read it from the running broker; other tools must be told.[/]");
            AnsiConsole.WriteLine();
            foreach (var db in dbs)
            {
                var dbPath = db.DbPath;
                // Every broker is given the same advertised address, the one described in the note
                // above.
                var brokerHost = MachineInfo.BestAddress;
                // Primary broker
                var primaryArgs = BrokerArgsBuilder.BuildPrimaryArgs(db, dbPath, brokerHost);

                // The primary broker serves the 4GL port. Its arguments come from
                // BrokerArgsBuilder, so this preview matches what that builder produces.
                AnsiConsole.MarkupLine($"  [cyan]Primary broker ({db.BrokerConfig.ServerType.ToServerTypeArg()}) for {db.Name}[/]");
                AnsiConsole.MarkupLine($"    [grey]{Markup.Escape(brokerExe)} {Markup.Escape(primaryArgs)}[/]");
                AnsiConsole.MarkupLine($"    → port [green]{db.FourGLPort}[/]");
                AnsiConsole.WriteLine();

                // Secondary SQL broker
                if (db.SqlBrokerConfig is not null)
                {
                    var sqlArgs = BrokerArgsBuilder.BuildSqlArgs(db, dbPath, brokerHost);
                    AnsiConsole.MarkupLine($"  [cyan]SQL broker for {db.Name}[/]");
                    AnsiConsole.MarkupLine($"    [grey]{Markup.Escape(brokerExe)} {Markup.Escape(sqlArgs)}[/]");
                    AnsiConsole.MarkupLine($"    → port [green]{db.SqlPort}[/]");
                    AnsiConsole.WriteLine();
                }
                else
                {
                    AnsiConsole.MarkupLine($"  [grey]No secondary SQL broker configured for {Markup.Escape(db.Name)} — primary only.[/]");
                    AnsiConsole.WriteLine();
                }
            }
            // The count is one primary per database plus one SQL broker for each database with a
            // SQL config. Three databases, two of them with SQL config, gives 3 + 2 = 5.
            var startCount = dbs.Count + dbs.Count(d => d.SqlBrokerConfig != null);
            AnsiConsole.MarkupLine($"[yellow]Would start {startCount} broker(s)[/]");
            AnsiConsole.MarkupLine("[grey]Add --execute to apply.[/]");
            return 0;
        }

        // The process manager is resolved only here, after the dry-run branch has returned, so a
        // dry run never asks for it.
        var procMgr = services.GetRequiredService<OeProcessManager>();
        var anyFailed = false;

        if (dbName == "all" || dbName == null)
        {
            AnsiConsole.Write(new Rule("[bold cyan]Start All Databases[/]").RuleStyle("grey"));
            AnsiConsole.MarkupLine($"[grey]Host: {MachineInfo.BestAddress}[/]");
            AnsiConsole.WriteLine();

            // The spinner runs while StartAllAsync is awaited, and the results are whatever that
            // call returns.
            var results = await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .StartAsync("Checking ports and starting brokers...", async _ =>
                    await procMgr.StartAllAsync());

            AnsiConsole.WriteLine();

            foreach (var r in results)
            {
                // AlreadyRunning is tested before Success, so an already-running broker shows as
                // skipped whatever its Success value. Neither case sets anyFailed. Any
                // ErrorMessage is appended in grey as context.
                if (r.AlreadyRunning)
                    AnsiConsole.MarkupLine($"  [blue]●[/] {r.DatabaseName.ToUpper()} already running on {r.Port}, skipping..." +
                        (string.IsNullOrWhiteSpace(r.ErrorMessage) ? "" : $" [grey]({Markup.Escape(r.ErrorMessage)})[/]"));
                else if (r.Success)
                    AnsiConsole.MarkupLine($"  [green]✓[/] {r.DatabaseName.ToUpper()} started on port {r.Port}" + (r.ProcessId > 0 ? $" (PID {r.ProcessId})" : ""));
                else
                {
                    AnsiConsole.MarkupLine($"  [red]✗[/] {r.DatabaseName.ToUpper()}: {Markup.Escape(r.ErrorMessage ?? "")}");
                    anyFailed = true;
                }
            }

            // Status table
            AnsiConsole.WriteLine();
            // Ports are queried again after the start attempts, so the table shows what is
            // listening now, independent of the start results above.
            var portStatuses = await procMgr.GetAllPortStatusAsync();
            var statusTable = new Table().Border(TableBorder.Square)
                .AddColumn("Database")
                .AddColumn("Primary")
                .AddColumn("Secondary (SQL)")
                .AddColumn("Status");

            foreach (var db in cluster.StartupOrder())
            {
                // A database with no status entry for a broker type is shown as closed.
                var primaryOpen = portStatuses.FirstOrDefault(s => s.DatabaseName == db.Name && s.BrokerType == BrokerType.FourGL)?.IsOpen ?? false;
                var secondaryOpen = portStatuses.FirstOrDefault(s => s.DatabaseName == db.Name && s.BrokerType == BrokerType.SQL)?.IsOpen ?? false;
                var hasSecondary = db.SqlBrokerConfig is not null;

                // UP means the primary is open and the secondary is either open or not configured.
                // PRIMARY ONLY means the primary is open but a configured secondary is closed. Any
                // closed primary is DOWN, even if its SQL port is open.
                var status = primaryOpen && (secondaryOpen || !hasSecondary)
                    ? "[green]UP[/]"
                    : primaryOpen ? "[yellow]PRIMARY ONLY[/]" : "[red]DOWN[/]";

                statusTable.AddRow(
                    db.Name.ToUpper(),
                    $"{db.FourGLPort} {(primaryOpen ? "[green]●[/]" : "[red]○[/]")}",
                    hasSecondary ? $"{db.SqlPort} {(secondaryOpen ? "[green]●[/]" : "[red]○[/]")}" : "[grey]—[/]",
                    status);
            }
            AnsiConsole.Write(statusTable);

            // One (name, type) pair is expected for each database's 4GL broker, plus one for each
            // SQL config. Open statuses outside this set are not counted. Two databases, one with
            // SQL config, gives 3 expected pairs; if both primaries are open and the SQL port is
            // closed, the line reads "2/3 ports listening".
            var expectedPorts = cluster.StartupOrder()
                .SelectMany(d => d.SqlBrokerConfig is not null
                    ? new[] { (d.Name, BrokerType.FourGL), (d.Name, BrokerType.SQL) }
                    : new[] { (d.Name, BrokerType.FourGL) })
                .ToList();
            var listeningCount = portStatuses.Count(s => s.IsOpen && expectedPorts.Contains((s.DatabaseName, s.BrokerType)));
            var totalPorts = expectedPorts.Count;
            AnsiConsole.WriteLine();
            // Max users is taken from the first database in startup order, then from any database,
            // and falls back to 55 when neither yields a value.
            var firstBrokerConfig = cluster.StartupOrder().FirstOrDefault()?.BrokerConfig ?? cluster.Databases.Values.FirstOrDefault()?.BrokerConfig;
            var maxUsers = firstBrokerConfig?.MaxUsers ?? 55;
            AnsiConsole.MarkupLine($"[grey]Site: {Environment.MachineName}    Host: {Telvonex.Dalrofen.Dba.Core.MachineInfo.BestAddress}    Max Users: {maxUsers}[/]");
            AnsiConsole.MarkupLine($"[bold]{listeningCount}/{totalPorts} ports listening[/]");
        }
        else
        {
            AnsiConsole.MarkupLine($"[cyan]Starting {dbName}...[/]");
            // Single-database path. The SQL broker is tried only if the primary is already running
            // or has just started.
            var primary = await procMgr.StartPrimaryAsync(dbName);
            if (primary.AlreadyRunning)
            {
                AnsiConsole.MarkupLine($"[blue]● {dbName} already running on port {primary.Port}, skipping...[/]" + (string.IsNullOrWhiteSpace(primary.ErrorMessage) ? "" : $" [grey]({Markup.Escape(primary.ErrorMessage)})[/]"));

                // When the primary was already running, the SQL broker is started at once, with no
                // delay.
                if (cluster.Databases.GetValueOrDefault(dbName)?.SqlBrokerConfig is not null)
                {
                    var sqlResult = await procMgr.StartSqlAsync(dbName);
                    if (sqlResult.AlreadyRunning)
                        AnsiConsole.MarkupLine($"[blue]● {dbName} SQL already running on port {sqlResult.Port}, skipping...[/]");
                    else if (sqlResult.Success)
                        AnsiConsole.MarkupLine($"[green]✓ {dbName} SQL started on port {sqlResult.Port} (PID {sqlResult.ProcessId})[/]");
                    else
                        { AnsiConsole.MarkupLine($"[red]✗ {dbName} SQL: {Markup.Escape(sqlResult.ErrorMessage ?? "")}[/]"); anyFailed = true; }
                }
            }
            else if (primary.Success)
            {
                AnsiConsole.MarkupLine($"[green]✓ {dbName} primary started on port {primary.Port} (PID {primary.ProcessId})[/]");

                // Also start SQL broker
                if (cluster.Databases.GetValueOrDefault(dbName)?.SqlBrokerConfig is not null)
                {
                    // The delay applies only after a fresh primary start.
                    await Task.Delay(2000); // give the primary broker a moment to bind its port
                    var sqlResult = await procMgr.StartSqlAsync(dbName);
                    if (sqlResult.AlreadyRunning)
                        AnsiConsole.MarkupLine($"[blue]● {dbName} SQL already running on port {sqlResult.Port}, skipping...[/]");
                    else if (sqlResult.Success)
                        AnsiConsole.MarkupLine($"[green]✓ {dbName} SQL started on port {sqlResult.Port} (PID {sqlResult.ProcessId})[/]");
                    else
                        { AnsiConsole.MarkupLine($"[red]✗ {dbName} SQL: {Markup.Escape(sqlResult.ErrorMessage ?? "")}[/]"); anyFailed = true; }
                }
                else
                {
                    AnsiConsole.MarkupLine($"[grey]No secondary SQL broker configured for {dbName} — primary only.[/]");
                }
            }
            else
            {
                // When the primary fails, the SQL broker is not attempted at all.
                AnsiConsole.MarkupLine($"[red]✗ {dbName}: {Markup.Escape(primary.ErrorMessage ?? "")}[/]");
                anyFailed = true;
            }
        }
        // Exit code 1 if any start reported failure on either path, otherwise 0, including when
        // every broker was already running.
        return anyFailed ? 1 : 0;
    }
}
