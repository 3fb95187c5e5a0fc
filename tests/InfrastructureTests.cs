using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Infrastructure.Schema;
using Microsoft.Extensions.Logging.Abstractions;

namespace Telvonex.Dalrofen.Dba.Tests;

/// <summary>Infrastructure rules that need no OpenEdge: the home-screen verdict, the holder codes, broker command lines.</summary>
public class InfrastructureTests
{
    private static readonly DateTime Now = new(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);

    private static DashboardSnapshot Snapshot(
        bool primaryUp = true, double backupAgeDays = 1, bool neverBackedUp = false,
        int aiEmpty = 3, bool withHealth = true, long areaHiWater = 10, bool healthRead = true)
    {
        var ports = new List<PortStatus>
        {
            new() { DatabaseName = "inc", Port = 20001, BrokerType = BrokerType.FourGL, IsOpen = true },
            new() { DatabaseName = "exd", Port = 20002, BrokerType = BrokerType.FourGL, IsOpen = primaryUp },
        };
        var backups = new List<BackupFreshness>
        {
            new("inc", true, Now.AddDays(-backupAgeDays), 1000),
            neverBackedUp ? new("exd", false, null, 0) : new("exd", true, Now.AddDays(-1), 1000),
        };
        var ai = new AfterImageStatus
        {
            DatabaseName = "inc", Enabled = true, Reachable = true,
            Extents = Enumerable.Range(1, aiEmpty + 1)
                .Select(i => new AiExtent(i, i == 1 ? "Busy" : "Empty", true, $"/d/inc.a{i}", 100, 0, i == 1 ? 1 : 0)).ToList(),
        };
        var health = new DatabaseHealth
        {
            DatabaseName = "inc", Reachable = healthRead,
            Areas = { new AreaUsage(7, "Data", 100, areaHiWater, 8192, CanGrow: false) },
        };
        return new DashboardSnapshot("host", Now, null, ports, [], backups, [ai], [],
            withHealth ? [health] : [], 7);
    }

    public static TheoryData<DashboardSnapshot, string, string[]> Verdicts => new()
    {
        { Snapshot(), "EVERYTHING IS RUNNING NORMALLY", [] },
        // No live health: the storage checks did not run, so the clear headline claims less.
        { Snapshot(withHealth: false), "DATABASES ARE RUNNING", [] },
        // Health entries that were refused or unreachable read nothing either.
        { Snapshot(healthRead: false), "DATABASES ARE RUNNING", [] },
        { Snapshot(primaryUp: false, neverBackedUp: true), "2 PROBLEMS NEED ATTENTION",
            ["Problem:EXD is not running", "Problem:EXD has never been backed up"] },
        // A stale backup is a warning, listed after the problem.
        { Snapshot(primaryUp: false, backupAgeDays: 9), "2 THINGS NEED ATTENTION",
            ["Problem:EXD is not running", "Warning:INC has not been backed up for 9 days"] },
        // No spare AI extent is a problem; one spare is a warning; neither shows twice.
        { Snapshot(aiEmpty: 0), "1 PROBLEM NEEDS ATTENTION", ["Problem:INC recovery log is full — the database will stop"] },
        { Snapshot(aiEmpty: 1), "1 THING NEEDS ATTENTION", ["Warning:INC recovery log has one slot left"] },
        { Snapshot(areaHiWater: 85), "1 THING NEEDS ATTENTION", ["Warning:Storage space is filling up"] },
        { Snapshot(areaHiWater: 95), "1 PROBLEM NEEDS ATTENTION", ["Problem:Storage space is almost full and cannot grow by itself"] },
    };

    [Theory]
    [MemberData(nameof(Verdicts))]
    public void Home_status_headline_and_concerns_follow_the_snapshot(DashboardSnapshot snap, string headline, string[] concerns)
    {
        var status = HomeStatusBuilder.Build(snap, Now);

        Assert.Equal(headline, status.Headline);
        Assert.Equal(concerns, status.Concerns.Select(c => $"{c.Level}:{c.Summary}"));
        Assert.Equal(concerns.Any(c => c.StartsWith("Problem")), status.HasProblem);
    }

    [Fact]
    public void A_failed_snapshot_is_the_only_problem()
    {
        var status = HomeStatusBuilder.Build(DashboardSnapshot.Failed("host", "config unreadable"), Now);

        Assert.Equal("CANNOT CHECK THE SYSTEM", status.Headline);
        Assert.Equal(ConcernLevel.Problem, Assert.Single(status.Concerns).Level);
        Assert.Empty(status.Rows);
    }

    [Theory]
    [InlineData(0, DbHolderState.NoHolder)]
    [InlineData(14, DbHolderState.SingleUser)]
    [InlineData(16, DbHolderState.MultiUser)]
    [InlineData(2, DbHolderState.Unknown)]
    public void Holder_probe_follows_proutil_exit_codes(int exit, DbHolderState expected)
    {
        var probe = DbHolderProbe.FromExitCode(exit, "detail");

        Assert.Equal(expected, probe.State);
        Assert.True(probe.ToolAvailable);
    }

    [Theory]
    [InlineData("\"C:\\DLC\\bin\\_mprosrv.exe\" -db \"C:\\Dalrofen Data\\inc\" -H srv1 -S 20931 -N TCP -n 40 -Mpb 9 -Ma 4 -ServerType 4GL",
        "inc", 20931, "srv1", false, false, 40, "4GL")]
    [InlineData("_mprosrv -db /data/inc.db -m3 -H 127.0.0.1 -S 20932 -N TCP -Mpb 5 -ServerType SQL",
        "inc", 20932, "127.0.0.1", true, false, null, "SQL")]
    [InlineData("_mprosrv -db /data/exd -m1 -S 20940 -H srv1", "exd", 20940, "srv1", false, true, null, null)]
    public void Broker_command_lines_are_taken_apart(string line, string db, int port, string host,
        bool sql, bool server, int? users, string? serverType)
    {
        var cmd = BrokerPortLocator.ParseBrokerCommand(line);

        Assert.Equal((db, port, host, sql, server, users, serverType),
            (cmd.DatabaseName, cmd.Port, cmd.Host, cmd.IsSqlBroker, cmd.IsServerProcess, cmd.MaxUsers, cmd.ServerType));
    }

    [Theory]
    [InlineData(false, "1.0", "abc", true, "1.0", "abc", ApplyFreshness.Untracked)]
    [InlineData(true, "0.9", "abc", true, "1.0", "abc", ApplyFreshness.Untracked)]
    [InlineData(true, "1.0", "abc", true, "1.0", "abc", ApplyFreshness.Current)]
    [InlineData(true, "1.0", "abc", true, "1.0", "xyz", ApplyFreshness.Changed)]
    [InlineData(true, "1.0", "", true, "1.0", "abc", ApplyFreshness.ContentUnknown)]
    [InlineData(true, "1.0", "abc", false, "1.0", "abc", ApplyFreshness.ContentUnknown)]
    public async Task Apply_freshness_speaks_the_vocabulary_the_schema_apply_decides_on(
        bool applied, string appliedVersion, string appliedChecksum, bool generated,
        string version, string checksum, ApplyFreshness expected)
    {
        var work = Path.Combine(Path.GetTempPath(), "dalrofen-standin-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            var tracker = new SchemaVersionTracker(NullLogger<SchemaVersionTracker>.Instance, new DalrofenEnvironment { WorkRoot = work });
            if (generated) await tracker.RecordGeneratedAsync("inc", appliedVersion, appliedChecksum);
            if (applied) await tracker.RecordAsync("inc", appliedVersion, appliedChecksum);

            Assert.Equal(expected, await tracker.CheckFreshnessAsync("inc", version, checksum));
        }
        finally
        {
            try { Directory.Delete(work, recursive: true); } catch { }
        }
    }

    [Fact]
    public async Task A_migration_state_that_cannot_be_read_is_not_overwritten_by_a_record()
    {
        var work = Path.Combine(Path.GetTempPath(), "dalrofen-standin-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            Directory.CreateDirectory(work);
            var path = Path.Combine(work, "migrations.json");
            const string partial = "{ \"AppliedVersions\": { \"exd\": { \"Version\": \"1.0\"";
            File.WriteAllText(path, partial);
            var tracker = new SchemaVersionTracker(NullLogger<SchemaVersionTracker>.Instance, new DalrofenEnvironment { WorkRoot = work });

            await Assert.ThrowsAnyAsync<Exception>(() => tracker.RecordAsync("inc", "1.0", "abc"));
            Assert.Equal(partial, File.ReadAllText(path));
        }
        finally
        {
            try { Directory.Delete(work, recursive: true); } catch { }
        }
    }

    [Fact]
    public async Task Profiles_keep_one_active_profile_across_a_save_and_load()
    {
        var path = Path.Combine(Path.GetTempPath(), "dalrofen-standin-" + Guid.NewGuid().ToString("N")[..8], "profiles.json");
        try
        {
            var store = new ProfileStore(storePath: path);
            store.AddOrUpdate(new DevProfile { Name = "test", Host = "a" });
            store.AddOrUpdate(new DevProfile { Name = "Train" });
            store.SetActive("test");
            store.SetActive("train");
            Assert.Equal("Train", Assert.Single(store.Profiles, p => p.IsActive).Name);
            store.AddOrUpdate(new DevProfile { Name = "TEST", Host = "b" });
            await store.SaveAsync();

            var reloaded = new ProfileStore(storePath: path);
            await reloaded.LoadAsync();
            Assert.Equal(["TEST", "Train"], reloaded.Profiles.Select(p => p.Name));
            Assert.Equal("b", reloaded.Get("test")!.Host);
            Assert.Equal("Train", reloaded.GetActive()!.Name);
            Assert.True(reloaded.Remove("train"));
            Assert.Null(reloaded.GetActive());
        }
        finally
        {
            try { Directory.Delete(Path.GetDirectoryName(path)!, recursive: true); } catch { }
        }
    }
}
