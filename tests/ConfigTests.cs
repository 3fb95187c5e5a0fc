/*
 * Tests ConfigManager against files in a temporary root that each test creates and Dispose
 * deletes. Load writes the given JSON as the base appsettings.json and builds a fresh manager over
 * it, with a separate ProgramData folder. This lets a second Load read back what the first manager
 * saved. The tests cover what is read back over the base, a malformed local overlay, default ports
 * and skipped databases in BuildCluster, and Validate's cluster issues.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core.Models;

namespace Telvonex.Dalrofen.Dba.Tests;

/// <summary>ConfigManager: the base file, the local overlay, what the writers save, and Validate.</summary>
public sealed class ConfigTests : IDisposable
{
    /// <summary>
    /// A fresh root for each test instance keeps tests from seeing each other's overlays.
    /// </summary>
    readonly string _root = Directory.CreateTempSubdirectory("cfg-").FullName;
    string ProgramData => Path.Combine(_root, "pd");
    string BasePath => Path.Combine(_root, "config", "appsettings.json");

    public void Dispose() => Directory.Delete(_root, true);

    async Task<ConfigManager> Load(string baseJson)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(BasePath)!);
        await File.WriteAllTextAsync(BasePath, baseJson);
        var manager = new ConfigManager(NullLogger<ConfigManager>.Instance);
        await manager.LoadAsync(BasePath, ProgramData);
        return manager;
    }

    [Fact]
    public async Task What_first_run_and_discover_save_is_read_back_over_the_base()
    {
        const string baseJson = """{"cluster":{"host":"base-host","users":40,"databases":{"inc":{"sqlPort":61001}}}}""";
        var first = await Load(baseJson);
        // The offer leaves Host unset and proposes secondary values of 5, 15 and 3.
        var offer = first.BuildFirstRunOffer(new DalrofenEnvironment { DlcPath = "/opt/dlc" }, first.Config.Environment);
        Assert.Equal((null, 5, 15, 3), (offer!.Host, offer.SecondaryMpb, offer.SecondaryReserve, offer.SecondaryMa));
        await first.SaveFirstRunAsync(offer, ProgramData);
        // What `discover databases --save` writes.
        await first.SaveLocalOverlayAsync(JsonNode.Parse("""
            {"cluster":{"databases":{"sua":{"fourGLPort":51010,"sqlPort":61010,"dbPath":"/data/sua","primaryServerType":"SQL",
             "broker":{"maxBrokerServers":3,"maxClientsPerServer":2}}}}}
            """)!.AsObject(), ProgramData);

        var again = await Load(baseJson);
        var c = again.Config.Cluster!;
        // Host and users still come from the base, and the secondary sizing comes from the saved
        // first-run values.
        Assert.Equal(("base-host", 40, 15, 5, 3), (c.Host, c.Users, c.SecondaryReserve, c.SecondaryMpb, c.SecondaryMa));
        Assert.Equal("/opt/dlc", again.Config.Environment!.DlcPath);
        var cluster = again.BuildCluster();
        var sua = cluster.Databases["sua"];
        Assert.Equal((51010, 61010, "/data/sua"), (sua.FourGLPort, sua.SqlPort, sua.DbPath));
        Assert.Equal((3, 2, BrokerType.SQL), (sua.BrokerConfig.MaxBrokerServers, sua.BrokerConfig.MaxClientsPerServer, sua.BrokerConfig.ServerType));
        // inc keeps the base's SQL port 61001 but falls back to the default 4GL port 50901.
        Assert.Equal((50901, 61001), (cluster.Databases["inc"].FourGLPort, cluster.Databases["inc"].SqlPort));
        // Sizing is offered once: with an overlay in use it is not offered again.
        Assert.Null(again.BuildFirstRunOffer(new DalrofenEnvironment { DlcPath = "/other" }, again.Config.Environment));
    }

    [Fact]
    public async Task A_malformed_overlay_leaves_only_the_code_defaults()
    {
        Directory.CreateDirectory(Path.Combine(_root, "config"));
        // The overlay sits beside the base file as appsettings.local.json.
        await File.WriteAllTextAsync(Path.Combine(_root, "config", "appsettings.local.json"), "{ not json");
        var manager = await Load("""{"cluster":{"users":40}}""");
        // Even the base's 40 users is gone: only the code defaults remain, with 6 databases.
        Assert.Equal(30, manager.Config.Cluster!.Users);
        Assert.Equal(6, manager.Config.Cluster.Databases.Count);
    }

    [Fact]
    public async Task Cluster_fills_default_ports_and_leaves_out_extras_without_a_port()
    {
        var manager = await Load("""
            {"cluster":{"secondaryBroker":true,"databases":{
              "inc":{"fourGLPort":0,"users":12},
              "noport":{"sqlPort":61020},
              "nosql":{"fourGLPort":51030}}}}
            """);
        var cluster = manager.BuildCluster();
        Assert.Equal((50901, 60901), (cluster.Databases["inc"].FourGLPort, cluster.Databases["inc"].SqlPort));
        Assert.Equal(17, cluster.Databases["inc"].BrokerConfig.MaxUsers); // 12 users + reserve 5
        // noport has no 4GL port and is left out; nosql is kept but gets no SQL broker.
        Assert.False(cluster.Databases.ContainsKey("noport"));
        Assert.Null(cluster.Databases["nosql"].SqlBrokerConfig);
        // The issues follow the order of the databases, naming the missing key of each.
        Assert.Equal(2, cluster.ConfigIssues.Count);
        Assert.Contains("cluster.databases.noport.fourGLPort", cluster.ConfigIssues[0]);
        Assert.Contains("cluster.databases.nosql.sqlPort", cluster.ConfigIssues[1]);
    }

    /// <summary>
    /// An empty expected string means no cluster issues. With the secondary broker on, mpb 5 and ma
    /// 3 ask for a reserve of at least 15. Turning the broker off removes that check.
    /// </summary>
    [Theory]
    [InlineData("""{"databases":{"inc":{},"exd":{}}}""", "")]
    [InlineData("""{"databases":{"inc":{"fourGLPort":50950,"sqlPort":60950},"exd":{"fourGLPort":50950,"sqlPort":60951}}}""", "Duplicate 4GL port 50950 for database 'exd'.")]
    [InlineData("""{"databases":{"inc":{"sqlPort":60950},"exd":{"sqlPort":60950}}}""", "Duplicate SQL port 60950 for database 'exd'.")]
    [InlineData("""{"secondaryMpb":5,"secondaryMa":3}""", "raise the reserve to at least 15")]
    [InlineData("""{"secondaryMpb":5,"secondaryMa":3,"secondaryReserve":15}""", "")]
    [InlineData("""{"secondaryBroker":false,"secondaryMpb":5,"secondaryMa":3}""", "")]
    [InlineData("""{"databases":{"inc":{"broker":{"maxServers":4}}}}""", "set broker.maxServers to at least")]
    public async Task Validate_reports_clashing_ports_and_undersized_brokers(string clusterJson, string expected)
    {
        // The $$ raw string keeps single braces literal and interpolates only inside double
        // braces.
        var manager = await Load($$"""{"cluster":{{clusterJson}}}""");
        // The path checks are covered by the environment; only the cluster's issues are looked at here.
        var issues = manager.Validate().Where(i => !i.Contains(" path ")).ToList();
        // Assert.Single also fails when more than one issue is reported.
        if (expected.Length == 0) Assert.Empty(issues);
        else Assert.Contains(expected, Assert.Single(issues));
    }
}
