/*
 * Tests the dashboard web layer with bUnit in three classes. WebDashboardTests runs make-site
 * through python3 to lay out a real site, registers AddDalrofenDbaDashboard against its config and
 * renders DbaOverview. Because the page collects in the background after its first render, each
 * check waits up to Collect. That class shares the SiteState collection, which runs one test at a
 * time. WebComponentTests renders the tabs and CommandChip alone, from hand-built snapshots and
 * reports, with JavaScript interop mocked. WebRulesTests calls the plain rules: concern grouping,
 * the headline, command lines for catalogue actions and finding the installed config.
 */
using System.Text.Json.Nodes;
using Bunit;
using Microsoft.JSInterop;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Menu;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure;
using Telvonex.Dalrofen.Dba.Infrastructure.Scheduling;
using Telvonex.Dalrofen.Dba.Web;
using Telvonex.Dalrofen.Dba.Web.Components;

namespace Telvonex.Dalrofen.Dba.Tests;

/// <summary>
/// The dashboard page as the example host joins it: <see cref="DalrofenDbaDashboardService"/> registered by
/// <c>AddDalrofenDbaDashboard</c>, pointed at a stand-in site's config, and <see cref="DbaOverview"/> rendered
/// interactively (it loads after its first render).
/// </summary>
[Collection("SiteState")]
public sealed class WebDashboardTests : IDisposable
{
    /// <summary>
    /// Each wait covers a full background collection, which runs external commands, so the limit is
    /// generous.
    /// </summary>
    private static readonly TimeSpan Collect = TimeSpan.FromSeconds(90);
    /// <summary>
    /// A unique folder under the temp directory per instance, used as the site root for make-site.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "dalrofen-web-" + Guid.NewGuid().ToString("N")[..8]);
    private readonly BunitContext _ctx = new();
    private readonly Jobs.SiteFileAside _aside = new();
    /// <summary>
    /// Set by MakeSite. The test needs it to start the broker and to match the "yes · port" row
    /// text.
    /// </summary>
    private int _port;

    public void Dispose()
    {
        // Shuts down the first database, which the Refresh test starts, before the context is
        // disposed and the folder is deleted.
        StandInSite.Run(Path.Combine(StandInSite.RepoRoot, "stubs", "openedge", "bin", "_mprshut.exe"),
            $"-db \"{Path.Combine(_root, "data", "dalrofen")}\" -by");
        _ctx.Dispose();
        _aside.Dispose();
        // Deleting the folder is best-effort: a leftover locked file does not fail the test.
        try { Directory.Delete(_root, recursive: true); } catch { }
    }

    /// <summary>Lays out the site and gives it the known stand-in login as its site's stored credentials.</summary>
    private string MakeSite()
    {
        // A free port is taken as the port base, so site brokers don't clash with anything already
        // listening.
        _port = StandInSite.FreePort();
        StandInSite.Run("python3", $"\"{Path.Combine(StandInSite.RepoRoot, "stubs", "openedge", "make-site")}\" \"{_root}\" --dbs dalrofen,inc --port-base {_port}");
        var path = Path.Combine(_root, "config", "appsettings.json");
        var config = JsonNode.Parse(File.ReadAllText(path))!;
        // Replaces sites with a single "main" site that stores the database login, so the
        // dashboard can log in for live health.
        config["sites"] = new JsonArray(new JsonObject { ["id"] = "main", ["name"] = "Main", ["db_user"] = "dba", ["db_password"] = "dba-stand-in" });
        config["default_site"] = "main";
        File.WriteAllText(path, config.ToJsonString());
        return path;
    }

    private IRenderedComponent<DbaOverview> RenderOverview(string configPath)
    {
        // In loose mode, JavaScript calls that were not set up return defaults instead of failing
        // the render.
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        _ctx.Services.AddDalrofenDbaDashboard(o => o.MasterConfigPath = configPath);
        return _ctx.Render<DbaOverview>();
    }

    /// <summary>
    /// Returns "" when no row matches, so assertions fail on the text instead of on a null.
    /// </summary>
    private static string DalrofenRow(IRenderedComponent<DbaOverview> cut)
        => cut.FindAll("tr").Select(r => r.TextContent).FirstOrDefault(t => t.Contains("dalrofen")) ?? "";

    /// <summary>
    /// First throws if no button has exactly this trimmed text, which fails the test.
    /// </summary>
    private static void Press(IRenderedComponent<DbaOverview> cut, string text)
        => cut.FindAll("button").First(b => b.TextContent.Trim() == text).Click();

    [Fact]
    public void Page_loads_the_site_and_Refresh_and_live_health_recollect()
    {
        var cut = RenderOverview(MakeSite());

        // Loads after the first render: the database stopped, no live health yet.
        cut.WaitForAssertion(() => Assert.Contains("stopped", DalrofenRow(cut)), Collect);
        // The four tabs appear in this order; later steps click them by index.
        Assert.Equal(["Overview", "Backups", "Storage", "Operations"], cut.FindAll("[role=tab]").Select(t => t.TextContent));
        // The concern names the stopped database in upper case within the alert's parent element.
        Assert.Contains("DALROFEN", cut.Find(".alert-title").ParentElement!.TextContent);

        // Refresh recollects: the broker started since shows as running.
        StandInSite.Run(Path.Combine(StandInSite.RepoRoot, "stubs", "openedge", "bin", "_mprosrv.exe"),
            $"-db \"{Path.Combine(_root, "data", "dalrofen")}\" -H 127.0.0.1 -S {_port} -N TCP -n 20 -ServerType 4GL");
        // The broker was started outside the page, so only a recollect can show it running with
        // its port.
        Press(cut, "Refresh");
        cut.WaitForAssertion(() => Assert.Contains("yes · " + _port, DalrofenRow(cut)), Collect);

        // Without live health the Storage tab asks for it; "Check live health" fills the area usage.
        cut.FindAll("[role=tab]")[2].Click();
        // Index 2 is Storage. Without live health it offers the "Check live health" button instead
        // of usage.
        cut.WaitForAssertion(() => Assert.Contains("Check live health", cut.Find(".tab-panel").TextContent), Collect);
        Press(cut, "Check live health");
        // "% of" appears only once area usage from live health has been filled in.
        cut.WaitForAssertion(() => Assert.Contains("% of", cut.Find(".tab-panel").TextContent), Collect);

        // The other tabs show their own content.
        cut.FindAll("[role=tab]")[1].Click();
        // Index 1 is Backups and index 3 is Operations; each panel shows its own heading text.
        cut.WaitForAssertion(() => Assert.Contains("Backup history", cut.Find(".tab-panel").TextContent), Collect);
        cut.FindAll("[role=tab]")[3].Click();
        cut.WaitForAssertion(() => Assert.Contains("Reading the risk", cut.Find(".tab-panel").TextContent), Collect);
    }

    [Fact]
    public void A_capture_that_fails_shows_its_reason_and_no_tabs()
    {
        // A config path that does not exist makes the capture fail.
        var cut = RenderOverview(Path.Combine(_root, "missing", "appsettings.json"));

        // The reason is the one concern, with no command to run, and no tab opens on a failed capture.
        cut.WaitForAssertion(() => Assert.Contains("contact Telvonex support", cut.Find(".alert").TextContent), Collect);
        // The single concern uses the singular headline.
        Assert.Equal("1 THING NEEDS ATTENTION", cut.Find(".alert-title").TextContent);
        Assert.Contains(DashboardCollector.UndiscoveredMessage, cut.Find(".alert").TextContent);
        // A failed capture opens no tab at all.
        Assert.Empty(cut.FindAll("[role=tab]"));
    }
}

/// <summary>The components' own rules, rendered alone.</summary>
public sealed class WebComponentTests : IDisposable
{
    private readonly BunitContext _ctx = new();

    public void Dispose() => _ctx.Dispose();

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void CommandChip_copies_its_command_and_shows_the_check_only_when_copied(bool clipboardAllowed)
    {
        // The setup matches only a call with exactly this command text; VerifyInvoke later
        // confirms that the call was made.
        var copy = _ctx.JSInterop.SetupVoid("navigator.clipboard.writeText", "dalrofen-dba status");
        var cut = _ctx.Render<CommandChip>(p => p.Add(c => c.Command, "dalrofen-dba status"));

        cut.Find("button").Click();
        // The result is set after the click, so the component is still awaiting the clipboard
        // call. A JSException stands for a denied clipboard.
        if (clipboardAllowed) copy.SetVoidResult(); else copy.SetException(new JSException("denied"));

        copy.VerifyInvoke("navigator.clipboard.writeText");
        // The title becomes "Copied" only on success. On denial it stays "Copy command".
        cut.WaitForAssertion(() => Assert.Equal(clipboardAllowed ? "Copied" : "Copy command", cut.Find("button").GetAttribute("title")));
    }

    [Fact]
    public void StorageTab_offers_the_extend_command_as_the_console_runs_it()
    {
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // Data is 85% used and cannot grow; Index is 95% used but can grow. Only Data should get
        // an extend command, despite its lower use.
        var health = new DatabaseHealth
        {
            DatabaseName = "dalrofen", Reachable = true,
            Areas = [new AreaUsage(7, "Data", 1000, 850, 8192, CanGrow: false), new AreaUsage(8, "Index", 1000, 950, 8192, CanGrow: true)],
        };
        // The with-expression clears the error of a failed snapshot and adds the health data,
        // which gives a successful snapshot without running a collector.
        var snapshot = DashboardSnapshot.Failed("host", "x") with { Error = null, Health = [health] };

        var cut = _ctx.Render<StorageTab>(p => p.Add(c => c.Snapshot, snapshot));

        // Only the area that cannot grow is watched, and its chip carries the whole command line.
        Assert.Equal(["dalrofen-dba structure extend dalrofen --area \"Data\""], cut.FindAll("code").Select(c => c.TextContent));
    }

    [Theory]
    [InlineData("N/A", "267011", "not run yet")]
    [InlineData("11/30/1999 12:00:00 AM", "267011", "not run yet")]
    [InlineData("12/12/2026 2:00:00 AM", "1", "failed (1)")]
    [InlineData("12/12/2026 2:00:00 AM", "0", "OK")]
    public void BackupsTab_tells_a_job_that_has_not_run_from_one_that_failed(string lastRun, string lastResult, string shown)
    {
        // The first two cases have the same nonzero result yet show "not run yet", because of
        // their run time. With a real run time, 1 shows as "failed (1)" and 0 as "OK".
        var task = new ScheduledTaskInfo { Name = @"\Dalrofen DBA - Backup online", LastRunTime = lastRun, LastResult = lastResult };
        var report = BackupReport.Empty() with { Jobs = [new ScheduledJobStatus(task, ScheduledJobs.Online)] };

        var cut = _ctx.Render<BackupsTab>(p => p.Add(c => c.Report, report));

        Assert.Equal(shown, cut.Find("tbody .badge").TextContent);
    }

    /// <summary>
    /// The columns are: the scheduled job types, whether after-imaging is on, whether the scheduler
    /// query failed, and the commands expected in order.
    /// </summary>
    public static TheoryData<string[], bool, bool, string[]> Gaps => new()
    {
        // Nothing scheduled: the backup and the cleanup are missing.
        { [], false, false, ["dalrofen-dba schedule install --type online --at 02:00", "dalrofen-dba schedule install --type cleanup --at 04:00"] },
        // The scheduler did not answer: nothing can be called missing.
        { [], false, true, [] },
        // Covered, with after-imaging on: its switch and archive jobs are each named.
        { ["online", "cleanup"], true, false,
          ["dalrofen-dba schedule install --type ai-switch --schedule hourly", "dalrofen-dba schedule install --type ai-archive --schedule daily --at 03:00 --to <archive folder>"] },
        // Covered, after-imaging off: no gap.
        { ["online", "cleanup"], false, false, [] },
    };

    [Theory]
    [MemberData(nameof(Gaps))]
    public void BackupsTab_names_each_missing_job_with_the_command_that_schedules_it(string[] scheduled, bool afterImaging, bool schedulerFails, string[] commands)
    {
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        // Each scheduled type becomes a task named with the job prefix and mapped back to its job
        // with ScheduledJobs.Find.
        var jobs = scheduled.Select(t => new ScheduledJobStatus(new ScheduledTaskInfo { Name = "Dalrofen DBA - " + t, LastRunTime = "N/A" }, ScheduledJobs.Find(t))).ToList();
        // Passing an error to Empty simulates a scheduler query that failed, and then no job may
        // be called missing.
        var report = BackupReport.Empty(schedulerFails ? "schtasks query failed" : null) with { Jobs = jobs };

        var cut = _ctx.Render<BackupsTab>(p => p.Add(c => c.Report, report).Add(c => c.AfterImagingEnabled, afterImaging));

        // The commands must match in order, one for each list item.
        Assert.Equal(commands, cut.FindAll("li code").Select(c => c.TextContent));
    }

    [Fact]
    public void OperationsTab_lists_every_action_but_the_advanced_ones_with_its_command()
    {
        _ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var cut = _ctx.Render<OperationsTab>();

        // Every action outside the Advanced section must have its command shown, and no Advanced
        // action may. The ! assumes CommandFor has a command for every catalogue action.
        var shown = cut.FindAll("code").Select(c => c.TextContent).ToHashSet();
        foreach (var section in MenuCatalog.Sections)
            foreach (var action in section.Actions)
                Assert.Equal(section.Id != MenuCatalog.Advanced, shown.Contains(DbaToolLocation.CommandFor(action.Id)!));
    }
}

/// <summary>The presentation rules behind what the page shows.</summary>
public sealed class WebRulesTests
{
    /// <summary>
    /// Each stopped database is a Problem concern whose action is "start"; grouping folds these
    /// together.
    /// </summary>
    private static SystemConcern Down(string db) => new(ConcernLevel.Problem, db + " is not running", "start");

    [Fact]
    public void ConcernGrouping_folds_two_or_more_stopped_databases_into_the_first_ones_place()
    {
        var backup = new SystemConcern(ConcernLevel.Problem, "INC has never been backed up", "backup");
        var disk = new SystemConcern(ConcernLevel.Warning, "Disk space low", "structure");

        // The input is disk, first stopped database, backup, second stopped database. Both stopped
        // databases fold into one concern at the first one's position, so the disk warning stays
        // ahead and the backup behind. The folded concern keeps the "start" action.
        var grouped = ConcernGrouping.Group([disk, Down("DALROFEN"), backup, Down("INC")]);

        Assert.Equal(["Disk space low", "2 databases are not running (DALROFEN, INC)", "INC has never been backed up"], grouped.Select(c => c.Summary));
        Assert.Equal("start", grouped[1].ActionId);
        // One stopped database keeps its own concern.
        var single = new[] { Down("DALROFEN"), backup };
        // With only one stopped database, Group returns the very same array, not a copy.
        Assert.Same(single, ConcernGrouping.Group(single));
    }

    [Theory]
    [InlineData(0, 0, "ALL CALM")]
    [InlineData(3, 0, "1 THING NEEDS ATTENTION")]
    [InlineData(2, 1, "2 THINGS NEED ATTENTION")]
    public void ConcernGrouping_headline_counts_the_concerns_as_grouped(int stopped, int others, string headline)
    {
        // Three stopped databases fold into one concern, giving "1 THING". Two stopped plus one
        // other give two concerns. With none at all, the headline matches the text given to
        // HomeStatus.
        var concerns = Enumerable.Range(0, stopped).Select(i => Down("DB" + i))
            .Concat(Enumerable.Range(0, others).Select(i => new SystemConcern(ConcernLevel.Warning, "Disk " + i + " is low", "structure")))
            .ToList();
        var status = new HomeStatus("ALL CALM", concerns, [], false);

        Assert.Equal(headline, ConcernGrouping.Headline(status, ConcernGrouping.Group(concerns)));
    }

    /// <summary>
    /// Action ids need not equal the command words: "window-start" becomes "maintenance start". An
    /// unknown id or an empty one gives null.
    /// </summary>
    [Theory]
    [InlineData("start", "dalrofen-dba start")]
    [InlineData("schedule", "dalrofen-dba schedule list")]
    [InlineData("window-start", "dalrofen-dba maintenance start")]
    [InlineData("no-such-action", null)]
    [InlineData("", null)]
    public void CommandFor_builds_the_command_line_of_a_catalogue_action(string actionId, string? command)
        => Assert.Equal(command, DbaToolLocation.CommandFor(actionId));

    [Fact]
    public void FindInstalledMasterConfig_takes_the_first_root_that_holds_the_tool()
    {
        // Two roots are made, and only b gets the config at the tool's fixed subpath.
        var a = Directory.CreateTempSubdirectory("dalrofen-pf-").FullName;
        var b = Directory.CreateTempSubdirectory("dalrofen-pf-").FullName;
        try
        {
            var config = Path.Combine(b, "Telvonex Solutions", "Tools", "dalrofen-dba", "config", "appsettings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(config)!);
            File.WriteAllText(config, "{}");

            // The empty root is skipped and a lacks the tool, so b's config is returned. A
            // whitespace root and a alone yield null.
            Assert.Equal(config, DbaToolLocation.FindInstalledMasterConfig(["", a, b]));
            Assert.Null(DbaToolLocation.FindInstalledMasterConfig([" ", a]));
        }
        finally
        {
            // The finally block removes both temporary roots even when an assertion fails.
            Directory.Delete(a, true);
            Directory.Delete(b, true);
        }
    }
}
