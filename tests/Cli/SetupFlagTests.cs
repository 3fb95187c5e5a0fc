using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using Telvonex.Dalrofen.Dba.Cli;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.AfterImage;

namespace Telvonex.Dalrofen.Dba.Tests;

/// <summary>
/// Which databases an 'ai' subcommand targets (Program.AiTargets): a flag's value never names one.
/// </summary>
public sealed class AiTargetTests
{
    [Theory]
    [InlineData("--to /mnt/ai", "inc,exd")]
    [InlineData("--extents 4 --size 64 EXD", "exd")]
    [InlineData("--dir /ai all", "inc,exd")]
    [InlineData("--db inc -t /mnt/ai exd", "inc")]
    public void Flag_values_are_not_database_names(string args, string targets)
    {
        var cluster = new DatabaseCluster();
        cluster.Databases["inc"] = new DatabaseInstance { Name = "inc", Order = 1 };
        cluster.Databases["exd"] = new DatabaseInstance { Name = "exd", Order = 2 };
        var svc = new AfterImageService(NullLogger<AfterImageService>.Instance, new DalrofenEnvironment(), cluster);
        var aiTargets = typeof(Program).GetMethod("AiTargets", BindingFlags.NonPublic | BindingFlags.Static)!;

        Assert.Equal(targets.Split(','), (string[])aiTargets.Invoke(null, [args.Split(' '), svc])!);
    }
}

/// <summary>
/// The broker sizing flags of 'setup generate' (Program.ApplyBrokerFlagOverrides): which values
/// are taken into the configuration and the --save overlay, the licence cap of 65 users, and that a
/// refused value changes nothing.
/// </summary>
public sealed class SetupFlagTests
{
    [Theory]
    [InlineData("", null, null)]
    [InlineData("--users 40", """{"cluster":{"users":40}}""", null)]
    [InlineData("-u 65 --primary-type sql", """{"cluster":{"users":65,"primaryServerType":"SQL"}}""", null)]
    [InlineData("--secondary off --secondary-reserve 0", """{"cluster":{"secondaryBroker":false,"secondaryReserve":0}}""", null)]
    [InlineData("--no-secondary --secondary-mpb 5 --secondary-ma 3", """{"cluster":{"secondaryBroker":false,"secondaryMpb":5,"secondaryMa":3}}""", null)]
    [InlineData("--users 66", null, "licensed maximum of 65")]
    [InlineData("--users 0", null, "Invalid --users value '0'")]
    [InlineData("--users", null, "--users needs a value")]
    [InlineData("--primary-type ODBC", null, "Use BOTH, 4GL or SQL")]
    [InlineData("--secondary maybe", null, "Use on or off")]
    [InlineData("--users 40 --secondary-mpb 0", null, "Invalid --secondary-mpb value '0'")]
    public void Sizing_flags_become_the_overlay_or_are_refused_whole(string args, string? overlay, string? error)
    {
        var config = new ConfigManager(NullLogger<ConfigManager>.Instance);
        config.Config.Cluster = new DatabaseClusterConfig();

        var ok = Program.ApplyBrokerFlagOverrides(config, args.Split(' ', StringSplitOptions.RemoveEmptyEntries),
            out var saved, out var message);

        Assert.Equal(error is null, ok);
        Assert.Equal(overlay, saved?.ToJsonString());
        if (error is null)
        {
            Assert.Equal(saved?["cluster"]?["users"]?.GetValue<int>() ?? 30, config.Config.Cluster.Users);
            return;
        }
        Assert.Contains(error, message);
        // A refused run leaves the configuration as it was, even for the values that were good.
        Assert.Equal(30, config.Config.Cluster.Users);
    }
}
