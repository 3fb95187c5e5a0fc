/*
 * Runs the program's top-level jobs through CliSite: version, completion and --help, profile add,
 * use and remove, doctor with the site's diagnostics, a bare start with no console, and a
 * scheduled status run that sends traces to a local HTTP collector. Two tests touch machine-wide
 * files, the profiles file and the machine observability settings. Each records whether its file
 * existed first and restores or removes it in a finally block, so later runs start from the same
 * state. Because of those shared files, the SiteState collection keeps these tests from running
 * alongside the other site tests.
 */
using System.Net;
using System.Text.Json;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Observability;

namespace Telvonex.Dalrofen.Dba.Tests.Jobs;

/// <summary>
/// The program's own jobs (issue 5) run as a user runs them: help and version, status --json and
/// profiles, doctor, the menu without a console, and a scheduled run's central reporting.
/// </summary>
[Collection("SiteState")]
public sealed class StartupJobTests : IDisposable
{
    /// <summary>
    /// Each test gets its own site, disposed after the test.
    /// </summary>
    private readonly CliSite _site = new();

    public void Dispose() => _site.Dispose();

    [Fact]
    public void Help_version_and_completion_answer_without_running_anything()
    {
        Assert.Contains("dalrofen-dba", _site.Run("version").Out);
        Assert.Contains("Register-ArgumentCompleter", _site.Run("completion", "pwsh").Out);
        // --help prints usage and exits 0. The absence of "Report:" shows that the doctor did not
        // actually run.
        var help = _site.Run("doctor", "--help");
        Assert.Equal(0, help.Exit);
        Assert.Contains("doctor receipting [<diagnostic>]", help.Out);
        Assert.DoesNotContain("Report:", help.Out);
    }

    [Fact]
    public void A_profile_is_added_used_and_removed_and_status_json_stays_parseable_under_it()
    {
        // The first six hex digits of a new Guid make the profile name unique, so a profile left
        // over from another run cannot match it.
        var name = "job-" + Guid.NewGuid().ToString("N")[..6];
        // The cleanup deletes the profiles file only when this test was the one that created it.
        var hadProfiles = File.Exists(SiteStatePaths.ProfilesPath());
        try
        {
            // -h is help everywhere, so it adds nothing.
            Assert.Contains("--host <host>", _site.Run("profile", "add", "--name", name, "-h", "127.0.0.1").Out);
            // The -h run only printed help, so the profile list must not contain the new name.
            Assert.DoesNotContain(name, _site.Run("profile", "list").Out);

            Assert.Equal(0, _site.Run("profile", "add", "--name", name, "--host", "127.0.0.1").Exit);
            Assert.Equal(0, _site.Run("profile", "use", "--name", name).Exit);
            var status = _site.Run("status", "--json");
            // With --json, stdout must parse as a JSON array. The active profile's name is
            // expected on stderr, which keeps stdout pure JSON.
            Assert.Equal(JsonValueKind.Array, JsonDocument.Parse(status.Out).RootElement.ValueKind);
            Assert.Contains(name, status.Err);

            Assert.Equal(0, _site.Run("profile", "remove", "--name", name).Exit);
            Assert.DoesNotContain(name, _site.Run("profile", "list").Out);
        }
        finally
        {
            // The cleanup runs even after the remove above succeeded. A second remove's result is
            // ignored, so the finally block never masks the real outcome.
            _site.Run("profile", "remove", "--name", name);
            if (!hadProfiles) File.Delete(SiteStatePaths.ProfilesPath());
        }
    }

    [Fact]
    public void Doctor_runs_the_sites_own_diagnostics_into_the_report()
    {
        // The receipting diagnostics run with the dalrofen broker up.
        Assert.Equal(0, _site.Run("start", "dalrofen", "--execute").Exit);
        var reports = Path.Combine(_site.Root, "reports");

        var run = _site.Run("doctor", "receipting", "--out", reports);

        Assert.Equal(0, run.Exit);
        // Assert.Single requires exactly one report file in the --out folder and returns its path.
        var report = File.ReadAllText(Assert.Single(Directory.GetFiles(reports)));
        Assert.Contains("== vat-rates", report);
        Assert.Contains("VATRATE-COUNT|0", report);
        // A diagnostic name the site does not define makes the doctor exit 1.
        var unknown = _site.Run("doctor", "receipting", "ledger");
        Assert.Equal(1, unknown.Exit);
        Assert.Contains("No diagnostic 'ledger'", unknown.Out);
    }

    [Fact]
    public void With_no_words_and_no_console_the_menu_prompts_nothing()
    {
        // Run with no arguments and no interactive console, the menu is expected to fail on stderr
        // with exit 1 rather than wait for input.
        var run = _site.Run();

        Assert.Equal(1, run.Exit);
        Assert.Contains("interactive console", run.Err);
    }

    [Fact]
    public void A_scheduled_run_reports_to_the_configured_endpoint_only_with_the_machine_token()
    {
        // A free local port gives the collector an endpoint that no other listener is using.
        var port = StandInSite.FreePort();
        using var collector = new HttpListener();
        collector.Prefixes.Add($"http://127.0.0.1:{port}/");
        collector.Start();
        var received = new List<string>();
        // This background loop records the request path and Authorization header of each call and
        // answers 200. The task is discarded; the loop runs while the listener is listening.
        _ = Task.Run(async () =>
        {
            while (collector.IsListening)
            {
                var context = await collector.GetContextAsync();
                // Access is locked because the list is written from the listener task and read
                // from the test thread.
                lock (received) received.Add(context.Request.Url!.AbsolutePath + " " + context.Request.Headers["Authorization"]);
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        });
        // The endpoint is passed only to the two runs below, through RunWith.
        var env = new Dictionary<string, string> { ["TelvonexObservability__Endpoint"] = $"http://127.0.0.1:{port}" };
        var machineFile = MachineObservabilitySettings.DefaultPath;
        // Any existing machine settings are saved so the finally block can put them back.
        var saved = File.Exists(machineFile) ? File.ReadAllText(machineFile) : null;
        try
        {
            if (File.Exists(machineFile)) File.Delete(machineFile);
            // With no machine settings file there is no token, so the run reports that it is not
            // exporting, and the collector must receive nothing.
            Assert.Contains("Reporting: not exported — no client token", _site.RunWith(env, "status", "--scheduled-job", "status-check").Out);
            lock (received) Assert.Empty(received);

            Directory.CreateDirectory(Path.GetDirectoryName(machineFile)!);
            // The settings file supplies a client id, a site id and the token, which the next run
            // must send.
            File.WriteAllText(machineFile, "{\"clientId\":\"c1\",\"siteId\":\"s1\",\"token\":\"tok\"}");
            Assert.Contains($"Reporting: exporting to http://127.0.0.1:{port}", _site.RunWith(env, "status", "--scheduled-job", "status-check").Out);
            // The trace export is expected on the OTLP path /v1/traces, carrying the token as a
            // Bearer Authorization header.
            lock (received) Assert.Contains("/v1/traces Bearer tok", received);
        }
        finally
        {
            // If there was no file before, the file this test wrote and its folder are removed.
            if (saved is not null) File.WriteAllText(machineFile, saved);
            else if (File.Exists(machineFile))
            {
                File.Delete(machineFile);
                Directory.Delete(Path.GetDirectoryName(machineFile)!);
            }
        }
    }
}
