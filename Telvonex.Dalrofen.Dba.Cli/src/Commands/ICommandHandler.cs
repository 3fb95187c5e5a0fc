/*
 * Runs one CLI command with services and arguments, returning its exit code.
 */
namespace Telvonex.Dalrofen.Dba.Cli.Commands;

internal interface ICommandHandler
{
    Task<int> ExecuteAsync(IServiceProvider services, string[] args);
}
