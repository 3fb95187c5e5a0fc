using System.Reflection;
using Telvonex.Dalrofen.Dba.Cli;

namespace Telvonex.Dalrofen.Dba.Tests;

/// <summary>
/// The maintenance gate in RunCommandAsync: which commands an open window blocks. The gate gets
/// the command word and the joined phrase of positional words, and decides on the verb.
/// </summary>
public sealed class MaintenanceGateTests
{
    private static readonly MethodInfo Gate = typeof(Program).GetMethod(
        "BlocksOnMaintenanceWindow", BindingFlags.NonPublic | BindingFlags.Static)!;

    [Theory]
    [InlineData("backup", null, true)]
    [InlineData("backup", "online", true)]
    [InlineData("backup", "verify inc", false)]
    [InlineData("backup", "cleanup", false)]
    [InlineData("ai", "switch dalrofen", true)]
    [InlineData("ai", "status", false)]
    [InlineData("restore", "inc", true)]
    [InlineData("status", null, false)]
    public void The_window_blocks_commands_that_move_data_by_their_verb(string command, string? phrase, bool blocks)
    {
        Assert.Equal(blocks, (bool)Gate.Invoke(null, [command, phrase])!);
    }
}
