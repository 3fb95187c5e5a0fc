/*
 * Tests the schema update rules at several layers. SchemaUpdatePlan and SchemaUpdate run on
 * in-memory tables and ports that record their calls, so the order of backup, window, service,
 * apply, recheck, stamp and close calls can be checked for each failure point.
 * SchemaVersionTracker is checked for each freshness case under its own temporary work root. The
 * shipped reference is checked against its manifest. SchemaExtractor and OfflineSchemaApply run
 * against a StandInSite where schema text is actually loaded and read back.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Backup;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Infrastructure.Schema;
using Telvonex.Dalrofen.Dba.Schema;

namespace Telvonex.Dalrofen.Dba.Tests;

/// <summary>
/// Rules the schema jobs rest on: the update plan and its refusals, apply freshness, the shipped
/// reference's revision, the extractor's per-table split and the offline apply (stand-in site).
/// </summary>
public class SchemaJobRulesTests
{
    /// <summary>
    /// Every field gets format x(8), width 8 and extent 1, so two tables can differ only in table
    /// names, field names and types.
    /// </summary>
    static TableDefinition Table(string name, params (string Name, string Type)[] fields) => new()
    {
        Name = name,
        Fields = [.. fields.Select(f => new FieldDefinition { Name = f.Name, DataType = f.Type, Format = "x(8)", Width = 8, Extent = 1 })],
    };

    [Fact]
    public void Update_plan_names_the_databases_with_work_and_refuses_manual_changes()
    {
        // Against the live tables, a gains table New, b's field X changes from character to
        // integer, and c is identical.
        var reference = new Dictionary<string, List<TableDefinition>>
        {
            ["a"] = [Table("T", ("X", "character")), Table("New", ("Y", "character"))],
            ["b"] = [Table("T", ("X", "character"))],
            ["c"] = [Table("T", ("X", "character"))],
        };
        var live = new Dictionary<string, List<TableDefinition>>
        {
            ["a"] = [Table("T", ("X", "character"))],
            ["b"] = [Table("T", ("X", "integer"))],
            ["c"] = [Table("T", ("X", "character"))],
        };
        // All three databases are listed, so c is in the plan even though it has nothing to do.
        var plan = SchemaUpdatePlan.Build(new SchemaComparer().Compare(reference, live), ["a", "b", "c"]);

        // b differs from the reference, but its only difference is a type change. It is not in
        // DatabasesWithWork and shows up through HasManual instead.
        Assert.Equal(["a"], plan.DatabasesWithWork);
        Assert.True(plan.HasWork);
        // A changed type needs a dump and reload: the update refuses the whole run.
        Assert.True(plan.HasManual);
        Assert.Equal([false, true, false], plan.Databases.Select(d => d.HasManual));
        Assert.False(plan.Databases.Single(d => d.Db == "c").HasWork);
    }

    /// <summary>Fake ports that record what the update did, failing at <paramref name="failAt"/>.</summary>
    static (SchemaUpdate.Ports Ports, List<string> Calls) Ports(string failAt)
    {
        // Each port call is appended here as text, in the order SchemaUpdate makes it.
        var calls = new List<string>();
        // A step fails only when failAt equals its name, and that name is returned as its detail.
        Task<(bool, string)> Step(string name) =>
            Task.FromResult<(bool, string)>((failAt != name, name));
        // Each port fails only when failAt names it. For "stop S2", StopService returns false as
        // its first flag and true as its second for S2. Recheck returns 2 instead of 0 in its
        // second field when failAt is "recheck".
        return (new SchemaUpdate.Ports
        {
            Backup = dbs => { calls.Add("backup"); return Task.FromResult(new OfflineSchemaApply.BackupOutcome(failAt != "backup", "b")); },
            OpenWindow = _ => { calls.Add("open"); return Step("window"); },
            RecordServices = s => { calls.Add("record " + string.Join(",", s)); return Task.CompletedTask; },
            StopService = s => { calls.Add("stop " + s); return Task.FromResult(new SchemaUpdate.ServiceChange(failAt != "stop " + s, failAt != "stop " + s || s == "S2", "")); },
            StartService = s => { calls.Add("start " + s); return Task.FromResult(new SchemaUpdate.ServiceChange(true, true, "")); },
            Apply = reqs =>
            {
                calls.Add("apply");
                // Every request yields an outcome with Loaded set. failAt "broker" makes the third
                // flag false; the test data expects that run to stamp and restart both services
                // but skip close.
                return Task.FromResult<IReadOnlyList<OfflineSchemaApply.Outcome>>(
                    [.. reqs.Select(r => new OfflineSchemaApply.Outcome(r.Db, true, failAt != "broker", []) { Loaded = true })]);
            },
            Recheck = _ => { calls.Add("recheck"); return Task.FromResult(new SchemaUpdate.Recheck(true, failAt == "recheck" ? 2 : 0, "")); },
            StampRevision = _ => { calls.Add("stamp"); return Step("stamp"); },
            CloseWindow = () => { calls.Add("close"); return Step("close"); },
        }, calls);
    }

    [Theory]
    [InlineData("", "backup open stop:S1 stop:S2 record:S1,S2 apply recheck stamp start:S2 start:S1 close", true, false)]
    [InlineData("backup", "backup", false, false)]
    [InlineData("window", "backup open", false, false)]
    // S2 fails to stop but was taken down anyway: both come back, the window closes, nothing is left changed.
    [InlineData("stop S2", "backup open stop:S1 stop:S2 start:S2 start:S1 close", false, false)]
    [InlineData("recheck", "backup open stop:S1 stop:S2 record:S1,S2 apply recheck start:S2 start:S1 close", false, false)]
    [InlineData("broker", "backup open stop:S1 stop:S2 record:S1,S2 apply recheck stamp start:S2 start:S1", false, true)]
    public async Task Update_runs_in_order_and_stops_or_keeps_the_window_open_on_failure(
        string failAt, string expected, bool succeeded, bool windowOpen)
    {
        var (ports, calls) = Ports(failAt);
        // One request for inc, with version v6 and checksum "sum".
        var requests = new[] { new OfflineSchemaApply.Request("inc", "inc/apply.df", "v6", "sum", "me", false) };

        // The services are passed as S1, S2. The test data expects them stopped in that order and
        // started again in reverse.
        var result = await new SchemaUpdate(ports).RunAsync(requests, ["S1", "S2"]);

        // "stop S1" and the like become "stop:S1", so each call is one space-separated token,
        // matching the InlineData strings.
        Assert.Equal(expected, string.Join(' ', calls).Replace("stop ", "stop:").Replace("start ", "start:").Replace("record ", "record:"));
        Assert.Equal(succeeded, result.Succeeded);
        Assert.Equal(windowOpen, result.WindowOpen);
        // NothingChanged is expected only for failures that come before the services are recorded
        // and apply runs.
        Assert.Equal(failAt is "backup" or "window" or "stop S2", result.NothingChanged);
        // The revision is stamped on success and when the broker flag fails, because stamp runs
        // after apply either way.
        Assert.Equal(failAt is "" or "broker", result.RevisionStamped);
    }

    [Theory]
    [InlineData(null, null, null, "sum", ApplyFreshness.Untracked)]
    [InlineData("v5", "sum", "v6", "sum", ApplyFreshness.Untracked)]
    [InlineData("v6", "", "v6", "sum", ApplyFreshness.ContentUnknown)]
    [InlineData("v6", "sum", null, "sum", ApplyFreshness.ContentUnknown)]
    [InlineData("v6", "sum", "v6", "SUM", ApplyFreshness.Current)]
    [InlineData("v6", "old", "v6", "sum", ApplyFreshness.Changed)]
    public async Task Freshness_decides_whether_apply_loads_the_file_again(
        string? applied, string? appliedSum, string? generated, string fileSum, ApplyFreshness expected)
    {
        // Each case gets its own work root, so the tracker's records never leak between rows.
        var root = Directory.CreateTempSubdirectory("fresh-").FullName;
        try
        {
            var tracker = new SchemaVersionTracker(NullLogger<SchemaVersionTracker>.Instance,
                new DalrofenEnvironment { WorkRoot = root });
            // A null in the case means that record is never written, so the tracker has nothing on
            // file for it.
            if (generated is not null) await tracker.RecordGeneratedAsync("inc", generated, fileSum);
            if (applied is not null) await tracker.RecordAsync("inc", applied, appliedSum!);

            // Checked against version v6 and the file's checksum. With nothing recorded, or with
            // applied v5 against v6, the result is Untracked. An empty applied checksum, or no
            // generated record, gives ContentUnknown. "SUM" against "sum" gives Current, so
            // checksums compare without case. An applied checksum of "old" gives Changed.
            Assert.Equal(expected, await tracker.CheckFreshnessAsync("inc", "v6", fileSum));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task Shipped_reference_declares_every_cluster_database_at_its_manifest_revision()
    {
        // The default version is used for the reference, the revision and the manifest alike.
        var reference = await new SchemaLoader(NullLogger<SchemaLoader>.Instance).LoadAsync(SchemaLoader.DefaultVersion);
        var revision = await ReferenceRevision.CurrentAsync(SchemaLoader.DefaultVersion);
        var manifest = SchemaLoader.LoadManifest()!;

        // Both name lists are sorted, so only the set of names matters, not their order.
        Assert.Equal(DatabaseCluster.CanonicalNames.Order(), reference.Keys.Order());
        Assert.True(revision.Number > 0);
        Assert.Equal(manifest.Revision, revision.Number);
        foreach (var db in DatabaseCluster.CanonicalNames)
        {
            // Every database's reference must define the stamp table, so a stamp can be written
            // after apply.
            Assert.Contains(reference[db], t => t.Name == SchemaVersionStamp.TableName);
            // The manifest's hash is the one a stamp must carry to read as current.
            Assert.Equal(manifest.DatabaseHashes[db], revision.HashFor(db));
            // A stamp carrying the revision's version and the manifest hash must read as Current.
            Assert.Equal(RevisionState.Current, revision.StatusOf(db, revision.StampVersion, manifest.DatabaseHashes[db]).State);
        }
    }

    /// <summary>
    /// Schema text with one sequence and one Customer table. Parameter is not defined here, so the
    /// extractor test relies on inc already having it. The text ends with a newline, so a
    /// definition appended after it starts on its own line.
    /// </summary>
    const string TwoTables = """
        ADD SEQUENCE "NextNum"
          INITIAL 1

        ADD TABLE "Customer"
          AREA "Data"
          DUMP-NAME "customer"

        ADD FIELD "Name" OF "Customer" AS character
          FORMAT "x(30)"
          POSITION 2
          ORDER 10

        """;

    static SchemaExtractor Extractor(StandInSite site)
    {
        // The dba user and its password are given to the run through RunCredentials, which the
        // resolver receives as its third argument.
        var run = new RunCredentials();
        run.Set("dba", "dba-stand-in");
        return new SchemaExtractor(NullLogger<SchemaExtractor>.Instance, site.Env, site.Cluster,
            new CredentialResolver(new ConfigManager(NullLogger<ConfigManager>.Instance), null, run));
    }

    static async Task LoadAsync(StandInSite site, string db, string df)
    {
        // The file is written as Latin-1 into the site root, named after the database.
        var path = Path.Combine(site.Root, db + "-extra.df");
        await File.WriteAllTextAsync(path, df, Encoding.Latin1);
        var target = ClientHost.TargetFor(site.Env, site.Cluster, site.Cluster.Databases[db], "dba", "dba-stand-in");
        // The load runs single-user, and a failure shows the loader's detail.
        var load = await DfLoader.LoadAsync(target, path, singleUser: true);
        Assert.True(load.Success, load.Detail);
    }

    [Theory]
    [InlineData(false, "inc.df")]
    [InlineData(true, "Customer.df Parameter.df SchemaVersion.df")]
    public async Task Extractor_reads_a_stopped_database_and_splits_it_per_table(bool perTable, string files)
    {
        // await using disposes the site when the test ends.
        await using var site = new StandInSite("inc");
        await LoadAsync(site, "inc", TwoTables + SchemaVersionStamp.TableDf);
        var output = Path.Combine(site.Root, "extract");

        // "INC" is upper case and "nowhere" is not in the cluster. The single, successful result
        // shows that the match ignores case and that the unknown name is dropped without failing
        // the run.
        var result = await Extractor(site).ExtractAllAsync(output, only: ["INC", "nowhere"], perTable: perTable);

        var inc = Assert.Single(result.Databases);
        Assert.True(result.Success, inc.Error);
        // The database is never started in this test, so it must be read single-user.
        Assert.Equal(SchemaExtractor.SingleUserMethod, inc.Method);
        // Tables are listed in extraction order, with the existing Parameter first.
        Assert.Equal(["Parameter", "Customer", "SchemaVersion"], inc.Tables);
        Assert.Equal(3, result.TotalTables);
        // Without perTable the output is one inc.df; with it, one file per table, named after the
        // table. The names are sorted before joining.
        Assert.Equal(files, string.Join(' ', Directory.GetFiles(Path.Combine(output, "inc")).Select(Path.GetFileName).Order()));
        // Parsing the output folder yields the same three tables in both layouts.
        var parsed = await DfSchemaParser.ParseDfDirectoryAsync(Path.Combine(output, "inc"));
        Assert.Equal(["Customer", "Parameter", "SchemaVersion"], parsed.Select(t => t.Name).Order());
    }

    [Fact]
    public async Task Offline_apply_loads_and_stamps_single_user_while_the_brokers_are_down()
    {
        await using var site = new StandInSite("inc");
        // The primary broker is running, so the apply must take it down and bring it back, which
        // BrokersUp checks.
        Assert.True((await site.Processes.StartPrimaryAsync("inc")).Success);
        var df = Path.Combine(site.Root, "apply.df");
        await File.WriteAllTextAsync(df, TwoTables, Encoding.Latin1);
        // The ports are wired to the site's processes, with a BackupService that skipBackup leaves
        // unused here.
        var ports = OfflineSchemaApplyLive.Create(site.Env, site.Cluster, site.Processes,
            new BackupService(NullLogger<BackupService>.Instance, site.Env, site.Cluster, site.Processes), "dba", "dba-stand-in");

        var outcome = Assert.Single(await new OfflineSchemaApply(ports).RunAsync(
            [new OfflineSchemaApply.Request("inc", df, "v6", "sum", "test", false)], skipBackup: true));

        Assert.True(outcome.Applied, outcome.Summary);
        Assert.True(outcome.BrokersUp, outcome.Summary);
        // The stamp is read back through a client target and must hold exactly one entry, at
        // version v6.
        var read = await SchemaVersionStamp.ReadAsync(
            ClientHost.TargetFor(site.Env, site.Cluster, site.Cluster.Databases["inc"], "dba", "dba-stand-in"));
        Assert.Equal("v6", Assert.Single(read.Entries).Version);
    }
}
