/*
 * Stops one named database or all of them, and has a dry-run mode that only prints the shutdown
 * command each database would receive. The name is the first argument that does not start with
 * '-', lowercased, and no name or "all" selects every database. The dry run works from the cluster
 * model and the _mprshut.exe path under the environment's bin folder. A real stop hands the work
 * to the process manager and prints each result. Exit code 1 means the environment did not
 * resolve, the dry run found no database, or any stop failed.
 */
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli.Commands;

internal sealed class StopCommand : ICommandHandler
{
    public async Task<int> ExecuteAsync(IServiceProvider services, string[] args)
    {
        // For args ["Sales", "--execute"] this gives "sales", and when only flags are given it is
        // null.
        var dbName = args.FirstOrDefault(a => !a.StartsWith('-'))?.ToLowerInvariant();
        var dryRun = CommandHelpers.IsDryRun(args);

        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (env is null) return 1;

        var cluster = CommandHelpers.ResolveCluster(services);
        var shutdownExe = Path.Combine(env.BinPath, "_mprshut.exe");

        // ── Dry Run ─────────────────────────────────
        if (dryRun)
        {
            AnsiConsole.Write(new Rule("[bold yellow]Stop — Dry Run[/]").RuleStyle("yellow"));
            CommandHelpers.ShowDryRunBanner($"stop{(dbName is not null ? $" {dbName}" : "")}");

            // The databases are listed in reverse startup order. A single name is wrapped in an
            // array and its null is filtered out, so an unknown name gives an empty list instead
            // of a null entry.
            var dbsToStop = dbName is null || dbName == "all"
                ? cluster.StartupOrder().Reverse().ToList()
                : new DatabaseInstance?[] { cluster.Databases.GetValueOrDefault(dbName) }.Where(d => d is not null).Cast<DatabaseInstance>().ToList();

            // An empty list means the name is not in cluster.Databases, or, when all were
            // requested, that the cluster has no databases.
            if (dbsToStop.Count == 0)
            {
                AnsiConsole.MarkupLine($"[red]Unknown database: {dbName}[/]");
                return 1;
            }

            AnsiConsole.MarkupLine($"[bold yellow]Would execute:[/]");
            AnsiConsole.WriteLine();

            foreach (var db in dbsToStop)
            {
                var dbPath = db.DbPath;
                AnsiConsole.MarkupLine($"  [cyan]{db.Name}[/]");
                AnsiConsole.MarkupLine($"    [grey]{shutdownExe.EscapeMarkup()} -db {dbPath.EscapeMarkup()} -by[/]");
                AnsiConsole.WriteLine();
            }

            AnsiConsole.MarkupLine($"[yellow]Would shut down {dbsToStop.Count} databases[/]");
            AnsiConsole.MarkupLine($"[grey]Add --execute to apply.[/]");
            return 0;
        }

        var procMgr = services.GetRequiredService<OeProcessManager>();

        if (dbName is null || dbName == "all")
        {
            // Stop all databases
            AnsiConsole.Write(new Rule("[bold cyan]Stop All Databases[/]").RuleStyle("grey"));

            var results = await AnsiConsole.Status().Spinner(Spectre.Console.Spinner.Known.Dots).StartAsync("Stopping all database brokers...", async _ =>
            {
                return await procMgr.StopAllAsync();
            });

            AnsiConsole.WriteLine();
            foreach (var r in results)
            {
                var icon = r.Success ? "[green]✓[/]" : "[red]✗[/]";
                AnsiConsole.MarkupLine($"  {icon} {r.DatabaseName.EscapeMarkup()}: {(r.Success ? "stopped" : r.ErrorMessage).EscapeMarkup()}");
            }

            // Every result has already been printed at this point, and a single failure makes the
            // whole run return 1.
            if (results.Any(r => !r.Success))
            {
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine("[bold red]⚠ One or more databases did not stop. Do NOT restart the server or end processes — call support.[/]");
                return 1;
            }
        }
        else
        {
            // Stop single database
            AnsiConsole.MarkupLine($"[cyan]Stopping {dbName}...[/]");

            // The name is passed on as given, without the cluster lookup that the dry run makes.
            // Failure is read only from the result's Success flag.
            var result = await procMgr.StopAsync(dbName);

            if (result.Success)
                AnsiConsole.MarkupLine($"[green]✓ {dbName} stopped[/]");
            else
            {
                AnsiConsole.MarkupLine($"[red]✗ {dbName.EscapeMarkup()}: {result.ErrorMessage.EscapeMarkup()}[/]");
                return 1;
            }
        }

        return 0;
    }
}
