/*
 * Tests the maintenance-window commands end to end through a CliSite. Opening a window backs up
 * the databases, stops them and writes a marker file under the state folder. The gate then turns
 * away commands that move data. The window's lease is renewed and checked by watchdog, and end or
 * abort removes the marker. The test reads the marker straight from disk so it can age the lease
 * by hand.
 */
using System.Text.Json.Nodes;

namespace Telvonex.Dalrofen.Dba.Tests.Jobs;

/// <summary>maintenance start|status|renew|watchdog|end|abort and the gate, run against a stand-in site.</summary>
[Collection("SiteState")]
public sealed class MaintenanceJobTests : IDisposable
{
    private readonly CliSite _site = new();

    public void Dispose() => _site.Dispose();

    /// <summary>
    /// While this file exists, a window is open; every check of whether a window is open or closed
    /// looks for it here.
    /// </summary>
    private string Marker => Path.Combine(_site.State, "maintenance", "maintenance-window.json");

    [Fact]
    public void A_window_backs_up_stops_gates_and_ends_by_starting_the_databases_again()
    {
        Assert.Contains("No maintenance window is open.", _site.Run("maintenance", "status").Out);
        // inc is started first, so the preview can list it for an online backup.
        Assert.Equal(0, _site.Run("start", "inc", "--execute").Exit);

        var preview = _site.Run("maintenance", "start", "--services", "none", "--reason", "test");
        Assert.Equal(0, preview.Exit);
        Assert.Contains("online probkup: inc", preview.Out);
        Assert.False(File.Exists(Marker));

        var start = _site.Run("maintenance", "start", "--services", "none", "--reason", "test", "--execute", "--yes");
        Assert.True(start.Exit == 0, start.All);
        // The window is expected to leave exactly one inc backup and a copy of exd's database
        // under the backups folder.
        Assert.Single(Directory.GetFiles(_site.Backups, "inc_*.bkp"));
        Assert.True(File.Exists(Path.Combine(_site.Backups, "exd", "exd.db")));
        Assert.Contains("Window open: test", _site.Run("maintenance", "status").Out);
        Assert.Contains("0/6 ports listening", _site.Run("status").Out);

        // The gate refuses a command that moves data, but lets a read-half verb with a database through.
        var gated = _site.Run("backup", "online", "--execute");
        Assert.Equal(1, gated.Exit);
        Assert.Contains("A maintenance window is open", gated.Out);
        Assert.Contains("1/1 backup(s) verified", _site.Run("backup", "verify", "--db", "inc").Out);

        Assert.Equal(0, _site.Run("maintenance", "renew", "--max-duration", "90", "--execute").Exit);
        Assert.Equal(0, _site.Run("maintenance", "watchdog").Exit);

        // Setting expiresUtc one minute in the past expires the lease without waiting, so watchdog
        // and renew must then both exit 1.
        var lease = JsonNode.Parse(File.ReadAllText(Marker))!;
        lease["expiresUtc"] = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("O");
        File.WriteAllText(Marker, lease.ToJsonString());
        Assert.Equal(1, _site.Run("maintenance", "watchdog").Exit);
        Assert.Equal(1, _site.Run("maintenance", "renew", "--execute").Exit);

        var end = _site.Run("maintenance", "end", "--execute");
        Assert.True(end.Exit == 0, end.All);
        Assert.False(File.Exists(Marker));
        Assert.Contains("6/6 ports listening", _site.Run("status").Out);
    }

    [Fact]
    public void Abort_clears_the_window_and_leaves_the_databases_down()
    {
        // --skip-backup opens the window without a backup, so this test covers only the window
        // state and the brokers.
        Assert.Equal(0, _site.Run("maintenance", "start", "--services", "none", "--skip-backup", "--execute", "--yes").Exit);
        // A second window cannot be opened while the first is live.
        Assert.Equal(1, _site.Run("maintenance", "start", "--services", "none", "--skip-backup", "--execute", "--yes").Exit);

        Assert.Equal(0, _site.Run("maintenance", "abort", "--execute", "--yes").Exit);
        Assert.False(File.Exists(Marker));
        Assert.Contains("0/6 ports listening", _site.Run("status").Out);
    }
}
