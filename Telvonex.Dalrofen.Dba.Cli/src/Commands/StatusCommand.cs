/*
 * Reports whether each database broker port is listening, either as a table with a summary line
 * or, with --json or -j, as an indented JSON array on stdout. The environment is resolved first,
 * and if that fails the command returns 1 before any port is checked. Configuration issues from
 * the cluster are printed as warnings only in table mode. Every port status comes from a single
 * process-manager call, and the exit code is 0 only when all reported ports are open.
 */
using System.Text.Json;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli.Commands;

internal sealed class StatusCommand : ICommandHandler
{
    public async Task<int> ExecuteAsync(IServiceProvider services, string[] args)
    {
        // The flag is matched anywhere in args, and every other argument is ignored by this
        // command.
        var jsonOutput = args.Any(a => a == "--json" || a == "-j");

        var env = await CommandHelpers.ResolveEnvironmentAsync(services, jsonOutput);
        if (env is null) return 1;

        var cluster = CommandHelpers.ResolveCluster(services);
        var procMgr = services.GetRequiredService<OeProcessManager>();

        if (cluster.ConfigIssues.Count > 0 && !jsonOutput)
        {
            foreach (var issue in cluster.ConfigIssues)
                AnsiConsole.MarkupLine($"[yellow]⚠ {issue.EscapeMarkup()}[/]");
            AnsiConsole.WriteLine();
        }

        // Check all ports; no spinner with --json, whose stdout is the JSON alone.
        var statuses = jsonOutput ? await procMgr.GetAllPortStatusAsync() : await AnsiConsole.Status().Spinner(Spectre.Console.Spinner.Known.Dots).StartAsync("Checking broker ports...", async _ =>
        {
            return await procMgr.GetAllPortStatusAsync();
        });

        if (jsonOutput)
        {
            // The anonymous objects give the JSON lowercase property names, and the broker type is
            // written as its enum name rather than a number.
            var json = statuses.Select(s => new { name = s.DatabaseName, brokerType = s.BrokerType.ToString(), port = s.Port, open = s.IsOpen });
            Console.WriteLine(JsonSerializer.Serialize(json, new JsonSerializerOptions { WriteIndented = true }));
        }
        else
        {
            AnsiConsole.Write(
                new Rule("[bold cyan]Database Status[/]")
                    .RuleStyle("grey"));

            var table = new Table()
                .Title("[bold]Broker Port Status[/]")
                .AddColumn("Database")
                .AddColumn("Broker")
                .AddColumn("Port")
                .AddColumn("Status");

            foreach (var s in statuses)
            {
                var status = s.IsOpen ? "[green]●[/]" : "[red]○[/]";
                var statusText = s.IsOpen ? "[green]LISTENING[/]" : "[red]DOWN[/]";
                table.AddRow(s.DatabaseName, s.BrokerType.ToString(), s.Port.ToString(), $"{status} {statusText}");
            }

            AnsiConsole.Write(table);

            // For example, 3 open ports out of 4 statuses prints "3/4 ports listening".
            var upCount = statuses.Count(s => s.IsOpen);
            var totalCount = statuses.Count;
            AnsiConsole.MarkupLine($"[bold]{upCount}/{totalCount} ports listening[/]");
        }

        // This repeats the open count because upCount exists only in the table branch. An empty
        // status list compares 0 with 0 and returns 0, while 3 open out of 4 returns 1.
        return statuses.Count(s => s.IsOpen) != statuses.Count ? 1 : 0;
    }
}
