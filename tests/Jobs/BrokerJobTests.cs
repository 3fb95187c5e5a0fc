/*
 * Drives the program through a fresh CliSite as a user would, and checks that the listening-port
 * count reported by status follows start, restart and stop. It also checks that stopping a
 * database the site lacks gives a nonzero exit. Each test builds its own site in the field
 * initializer, and Dispose tears that site down.
 */
namespace Telvonex.Dalrofen.Dba.Tests.Jobs;

/// <summary>start, stop, restart and status, run as a user runs them against a stand-in site.</summary>
[Collection("SiteState")]
public sealed class BrokerJobTests : IDisposable
{
    private readonly CliSite _site = new();

    public void Dispose() => _site.Dispose();

    [Fact]
    public void Start_stop_and_restart_change_what_status_reports()
    {
        Assert.Contains("0/6 ports listening", _site.Run("status").Out);

        // Without --execute, start only previews, so status must still report no ports open.
        var preview = _site.Run("start");
        Assert.Equal(0, preview.Exit);
        Assert.Contains("0/6 ports listening", _site.Run("status").Out);

        Assert.Equal(0, _site.Run("start", "--execute").Exit);
        // status --json is read as an array, and every element's open flag must be true.
        var json = System.Text.Json.JsonDocument.Parse(_site.Run("status", "--json").Out);
        Assert.All(json.RootElement.EnumerateArray(), e => Assert.True(e.GetProperty("open").GetBoolean()));

        Assert.Equal(0, _site.Run("restart", "inc", "--execute").Exit);
        Assert.Contains("6/6 ports listening", _site.Run("status").Out);

        Assert.Equal(0, _site.Run("stop", "--execute").Exit);
        Assert.Contains("0/6 ports listening", _site.Run("status").Out);
    }

    [Fact]
    public void Stop_of_an_unknown_database_fails()
    {
        var r = _site.Run("stop", "nosuchdb", "--execute");
        Assert.NotEqual(0, r.Exit);
    }
}
