/*
 * Restarts one named database or every database, chosen by the first argument that doesn't start
 * with '-'. A dry run only lists the targets and their ports, acting on nothing. A full restart
 * stops everything through the process manager, aborts if any stop failed, pauses, then starts
 * every database. A single restart is left to the manager's RestartAsync. The exit code is 0 only
 * when every reported result succeeded.
 */
using Microsoft.Extensions.DependencyInjection;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli.Commands;

internal sealed class RestartCommand : ICommandHandler
{
    public async Task<int> ExecuteAsync(IServiceProvider services, string[] args)
    {
        // Parse args
        var dbName = args.FirstOrDefault(a => !a.StartsWith('-'))?.ToLowerInvariant();
        var dryRun = CommandHelpers.IsDryRun(args);

        // Resolve environment
        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (env is null) return 1;

        // Resolve cluster from settings (user overrides + env overrides applied)
        var cluster = CommandHelpers.ResolveCluster(services);

        var procMgr = services.GetRequiredService<OeProcessManager>();

        // Dry-run: show what would happen
        if (dryRun)
        {
            // Resolve database(s)
            List<DatabaseInstance> databases;
            // A missing name and "all" both mean every database, listed in the cluster's startup
            // order.
            if (dbName is null or "all")
            {
                databases = [.. cluster.StartupOrder()];
            }
            else
            {
                // An unknown name gives an empty list, which the check below turns into the
                // "Unknown database" error with exit code 1.
                databases = cluster.Databases.TryGetValue(dbName, out var found)
                    ? [found]
                    : [];
            }
            if (databases.Count == 0)
            {
                AnsiConsole.MarkupLine($"[red]Unknown database: {dbName}[/]");
                return 1;
            }

            AnsiConsole.Write(new Rule("[bold yellow]Restart — Dry Run[/]").RuleStyle("yellow"));
            // The banner names the database only when one was given, e.g. "restart dalrofen"
            // versus plain "restart".
            CommandHelpers.ShowDryRunBanner("restart" + (dbName != null ? $" {dbName}" : ""));
            AnsiConsole.MarkupLine("[yellow]Would stop then restart:[/]");
            foreach (var db in databases)
            {
                AnsiConsole.MarkupLine($"  [cyan]{db.Name}[/] (ports {db.FourGLPort} + {db.SqlPort})");
            }
            AnsiConsole.MarkupLine("[grey]Add --execute to restart.[/]");
            return 0;
        }

        if (dbName is null or "all")
        {
            AnsiConsole.Write(new Rule("[bold cyan]Restart All Databases[/]").RuleStyle("grey"));

            // Stop everything first — and abort on any failure. Starting a broker
            // while its predecessor is still attached is worse than doing nothing.
            var stopFailures = (await procMgr.StopAllAsync())
                .Where(r => !r.Success).ToList();
            if (stopFailures.Count > 0)
            {
                foreach (var r in stopFailures)
                    AnsiConsole.MarkupLine($"  [red]✗[/] {r.DatabaseName}: {r.ErrorMessage?.EscapeMarkup()}");
                AnsiConsole.MarkupLine("[bold red]⚠ Restart aborted — not every database stopped. Do NOT start brokers over an open database.[/]");
                return 1;
            }

            // This fixed 3-second pause sits between the last successful stop and the first start.
            await Task.Delay(3000);

            // Start in order
            var results = await procMgr.StartAllAsync();
            foreach (var r in results)
            {
                // AlreadyRunning is tested before Success, so a database that was already up is
                // reported as skipped whatever its Success flag says.
                if (r.AlreadyRunning)
                    AnsiConsole.MarkupLine($"  [blue]●[/] {r.DatabaseName} already running on {r.Port}, skipping...");
                else if (r.Success)
                    AnsiConsole.MarkupLine($"  [green]✓[/] {r.DatabaseName} started on port {r.Port}");
                else
                    AnsiConsole.MarkupLine($"  [red]✗[/] {r.DatabaseName}: {r.ErrorMessage.EscapeMarkup()}");
            }

            // Any result without Success makes the whole run return 1.
            return results.All(r => r.Success) ? 0 : 1;
        }

        // Single database
        AnsiConsole.MarkupLine($"[cyan]Restarting {dbName}...[/]");

        // Every entry the manager returns is printed under the requested name. If it returns none,
        // nothing is printed and the exit code is 0, because All over an empty sequence is true.
        var result = await procMgr.RestartAsync(dbName);

        foreach (var r in result)
        {
            if (r.Success)
                AnsiConsole.MarkupLine($"  [green]✓[/] {dbName} started on port {r.Port}");
            else
                AnsiConsole.MarkupLine($"  [red]✗[/] {dbName}: {r.ErrorMessage.EscapeMarkup()}");
        }

        return result.All(r => r.Success) ? 0 : 1;
    }
}
