/*
 * Prints the tool's version line and a fixed description, taking the version from the executing
 * assembly's metadata, with fallbacks down to "0.0.0".
 */
using System.Reflection;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli.Commands;

internal sealed class VersionCommand : ICommandHandler
{
    // The assembly's InformationalVersion, falling back to its assembly
    // version, then to "0.0.0".
    public static string InformationalVersion() =>
        Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
        ?? "0.0.0";

    /// <summary>
    /// Ignores services and args and completes synchronously with exit code 0, so it needs no
    /// configuration or database.
    /// </summary>
    public Task<int> ExecuteAsync(IServiceProvider services, string[] args)
    {
        var version = InformationalVersion();

        AnsiConsole.MarkupLine($"[bold cyan]dalrofen-dba[/] [grey]v{version}[/]");
        AnsiConsole.MarkupLine("[grey].NET 10 CLI for Dalrofen OpenEdge 10.2B database administration[/]");
        return Task.FromResult(0);
    }
}
