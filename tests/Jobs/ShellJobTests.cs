/*
 * Drives the command-line program through CliSite.Run for the discover, logs, dashboard and config
 * commands, and checks exit codes and printed text. The site file at SiteFileAside.Path is read
 * once, when the class is constructed, into _overlayBefore. Tests compare the file with that
 * snapshot to show that a preview, or a discovery that finds nothing new, writes nothing. Only the
 * --save run is expected to change the file, and the status and config show runs that follow must
 * then read the database it added. The SiteState collection makes xUnit run these tests one after
 * another with the other classes that share that file.
 */
using System.Text.Json.Nodes;

namespace Telvonex.Dalrofen.Dba.Tests.Jobs;

/// <summary>
/// discover (environment, databases, scripts), logs, dashboard and config, run as a user runs them
/// against a stand-in site. <c>discover databases --save</c> merges into the site file that the harness
/// hands over (<see cref="SiteFileAside.Path"/>).
/// </summary>
[Collection("SiteState")]
public sealed class ShellJobTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each fact gets its own site and none carries
    /// state into the next.
    /// </summary>
    private readonly CliSite _site = new();
    /// <summary>
    /// The snapshot is taken before any command runs, so it holds the site file as the harness
    /// provided it.
    /// </summary>
    private readonly string _overlayBefore = File.ReadAllText(SiteFileAside.Path);

    /// <summary>
    /// The site is disposed after every test, including one that fails partway.
    /// </summary>
    public void Dispose() => _site.Dispose();

    [Fact]
    public void Discover_shows_the_pinned_install_and_the_site_root_and_writes_nothing_already_configured()
    {
        var r = _site.Run("discover");
        // r.All is the failure message, so a nonzero exit shows the whole output rather than just
        // the code.
        Assert.True(r.Exit == 0, r.All);
        Assert.Contains("DLC pinned via environment.dlcPath", r.Out);
        Assert.Contains(_site.Root, r.Out);
        Assert.Contains("All discovered paths are already in the configuration.", r.Out);
        // Equality with the snapshot is what proves that discover left the site file untouched.
        Assert.Equal(_overlayBefore, File.ReadAllText(SiteFileAside.Path));
    }

    [Fact]
    public void Discover_databases_previews_then_saves_a_new_database_that_the_next_run_reads()
    {
        // This is the baseline: the site's own databases alone give discovery nothing new to
        // report.
        Assert.Contains("Every discovered database is already configured", _site.Run("discover", "databases").Out);

        var other = Path.Combine(_site.Root, "other");
        Directory.CreateDirectory(other);
        // inc.db is copied under a new name, so discovery sees a database file that the
        // configuration does not list.
        File.Copy(Path.Combine(_site.Data, "inc.db"), Path.Combine(other, "payroll.db"));
        var script = Path.Combine(other, "startall.bat");
        // The script supplies the ports for payroll, which the save step checks later: 43999 is
        // expected as fourGLPort and 44099 as sqlPort.
        File.WriteAllText(script, "call :startdb payroll 43999 44099\r\n");

        var empty = Path.Combine(_site.Root, "empty");
        Directory.CreateDirectory(empty);
        // The empty folder has no .db files, so the command is expected to fail with exit 1.
        var none = _site.Run("discover", "databases", "--path", empty);
        Assert.Equal(1, none.Exit);
        Assert.Contains("No .db files found", none.Out);

        // Without --save the run only reports what it found; the snapshot check below shows it
        // wrote nothing.
        var preview = _site.Run("discover", "databases", "--path", other, "--from-script", script);
        Assert.Equal(0, preview.Exit);
        Assert.Contains("not configured here: payroll", preview.Out);
        Assert.Contains("Preview only", preview.Out);
        Assert.Equal(_overlayBefore, File.ReadAllText(SiteFileAside.Path));

        // A folder given relative to where the user stands is saved as an absolute path.
        var save = _site.Run("discover", "databases", "--path", "other", "--from-script", script, "--save", "--yes");
        // The relative folder "other" resolves against where the program runs, which the saved
        // dbPath below must match.
        Assert.True(save.Exit == 0, save.All);
        Assert.Contains("Added 1 database(s)", save.Out);
        // Each null-forgiving step indexes the next key, so a missing key makes the test throw
        // instead of comparing against null.
        var payroll = JsonNode.Parse(File.ReadAllText(SiteFileAside.Path))!["cluster"]!["databases"]!["payroll"]!;
        Assert.Equal(43999, (int)payroll["fourGLPort"]!);
        Assert.Equal(44099, (int)payroll["sqlPort"]!);
        // The saved dbPath is the folder plus the bare database name, without the .db extension.
        Assert.Equal(Path.Combine(other, "payroll"), (string)payroll["dbPath"]!);

        // The saved database joins the site's own: the next run reads both.
        var status = _site.Run("status").Out;
        // inc sits at PortBase + 1, the same position it gets in the matching script built in the
        // scripts test below. The spacing and the │ separators follow the status table layout.
        Assert.Contains($"inc      │ FourGL │ {_site.PortBase + 1}", status);
        Assert.Contains("payroll  │ FourGL │ 43999", status);

        // config show prints the merged configuration, so the saved database must appear in it
        // too.
        var shown = _site.Run("config", "show").Out;
        Assert.Contains("\"payroll\": {", shown);
        Assert.Contains("\"fourGLPort\": 43999", shown);
    }

    [Fact]
    public void Discover_scripts_agrees_with_a_matching_script_and_itemizes_a_differing_one()
    {
        var match = Path.Combine(_site.Root, "startall.bat");
        // Each database gets one line with port PortBase + i, following its position in this list.
        // For the tool to agree, that must be the site's configured order and ports.
        File.WriteAllLines(match, new[] { "dalrofen", "inc", "exd", "rec", "hrs", "arc" }
            .Select((db, i) => $"_mprosrv -db data\\{db} -S {_site.PortBase + i} -H 127.0.0.1"));
        var ok = _site.Run("discover", "scripts", match);
        Assert.True(ok.Exit == 0, ok.All);
        Assert.Contains("The script and the tool agree", ok.Out);

        var old = Path.Combine(_site.Root, "old.bat");
        // This script names a database the site does not manage, and it gives inc PortBase + 7
        // instead of PortBase + 1. Both kinds of difference are expected in the report.
        File.WriteAllText(old, $"call :startdb payroll 43999 44099\r\n_mprosrv -db data\\inc -S {_site.PortBase + 7}\r\n");
        var differs = _site.Run("discover", "scripts", old);
        // A script that differs from the configuration makes the command exit 1.
        Assert.Equal(1, differs.Exit);
        Assert.Contains("not managed", differs.Out);
        Assert.Contains("port differs", differs.Out);
        Assert.Contains("7 difference(s)", differs.Out);

        // A script path that does not exist also exits 1, with its own message.
        var missing = _site.Run("discover", "scripts", Path.Combine(_site.Root, "nothere.bat"));
        Assert.Equal(1, missing.Exit);
        Assert.Contains("does not exist", missing.Out);
    }

    [Fact]
    public void Logs_shows_the_last_fifty_lines_of_a_database_log()
    {
        File.AppendAllLines(Path.Combine(_site.Data, "inc.lg"), Enumerable.Range(1, 60).Select(i => $"line {i:000} of the job test"));
        // The name is given as INC but the file is inc.lg, so the lookup must not depend on case.
        var r = _site.Run("logs", "INC");
        Assert.True(r.Exit == 0, r.All);
        Assert.Contains("line 060 of the job test", r.Out);
        Assert.DoesNotContain("line 010 of the job test", r.Out);
        Assert.Contains("Showing last 50 lines", r.Out);

        // With no database named, the command prints its usage and exits 1.
        var usage = _site.Run("logs");
        Assert.Equal(1, usage.Exit);
        Assert.Contains("Usage: dalrofen-dba logs <database>", usage.Out);
        // An unknown database name is reported as a missing log file.
        var unknown = _site.Run("logs", "nosuchdb");
        Assert.Equal(1, unknown.Exit);
        Assert.Contains("Log file not found", unknown.Out);
    }

    [Fact]
    public void Dashboard_reports_problems_and_with_live_reads_the_running_broker()
    {
        // With no broker started, none of the six databases is listening, and the dashboard exits
        // 1 because it has problems to report.
        var calm = _site.Run("dashboard");
        Assert.Equal(1, calm.Exit);
        Assert.Contains("0/6 listening", calm.Out);
        Assert.Contains("INC has never been backed up", calm.Out);
        Assert.Contains("re-run with --live", calm.Out);

        // Starting inc gives the live dashboard one running broker to read.
        Assert.Equal(0, _site.Run("start", "inc", "--execute").Exit);
        var live = _site.Run("dashboard", "--live");
        // The exit stays 1 with only one of six databases listening.
        Assert.Equal(1, live.Exit);
        Assert.Contains("1/6 listening", live.Out);
        Assert.DoesNotContain("INC is not running", live.Out);
        Assert.DoesNotContain("re-run with --live", live.Out);
        // The extent check is expected only in the live run, which reads the running broker.
        Assert.Contains("No area needs an extent", live.Out);
    }

    [Fact]
    public void Config_show_prints_the_effective_configuration()
    {
        var r = _site.Run("config", "show");
        Assert.True(r.Exit == 0, r.All);
        // The effective configuration carries the site's computed port and data path, printed as
        // JSON.
        Assert.Contains($"\"fourGLPort\": {_site.PortBase + 1}", r.Out);
        Assert.Contains($"\"dbDataPath\": \"{_site.Data}\"", r.Out);

        // An unknown subcommand exits 1 and names the word it did not recognise.
        var unknown = _site.Run("config", "edit");
        Assert.Equal(1, unknown.Exit);
        Assert.Contains("Unknown config subcommand: edit", unknown.Out);
    }
}
