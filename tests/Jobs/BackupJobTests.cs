using System.IO.Compression;

namespace Telvonex.Dalrofen.Dba.Tests.Jobs;

/// <summary>backup, backup verify|config|cleanup, restore and schedule, run against a stand-in site.</summary>
[Collection("SiteState")]
public sealed class BackupJobTests : IDisposable
{
    /// <summary>
    /// Each fact builds its own site and Dispose removes it. The "SiteState" collection keeps these
    /// classes from running in parallel with each other.
    /// </summary>
    private readonly CliSite _site = new();

    public void Dispose() => _site.Dispose();

    /// <summary>
    /// Passing r.All as the message puts the whole output into the failure report whenever the exit
    /// code is not zero.
    /// </summary>
    private static void Ok(CliResult r) => Assert.True(r.Exit == 0, r.All);

    [Fact]
    public void Online_backup_then_verify_and_an_offline_backup_that_brings_the_broker_back()
    {
        Ok(_site.Run("start", "inc", "--execute"));
        Ok(_site.Run("start", "exd", "--execute"));

        // Each database named in --db gets one .bkp, so "inc,exd" leaves two files.
        Ok(_site.Run("backup", "online", "--db", "inc,exd", "--execute"));
        Assert.Equal(2, Directory.GetFiles(_site.Backups, "*.bkp").Length);
        // prorest cannot verify against a served database: refused with exit 2, not a failure.
        Assert.Equal(2, _site.Run("backup", "verify", "--db", "inc,exd").Exit);

        Ok(_site.Run("backup", "offline", "--db", "inc", "--execute", "--yes"));
        Assert.True(File.Exists(Path.Combine(_site.Backups, "inc", "inc.db")));
        // The offline backup stopped inc and brought it back: only inc's and exd's ports listen,
        // which is 2 of 6.
        Assert.Contains("2/6 ports listening", _site.Run("status").Out);

        Ok(_site.Run("stop", "--execute"));
        // Once stop has run, nothing serves either database, so verify now passes for both.
        Assert.Contains("2/2 backup(s) verified", _site.Run("backup", "verify", "--db", "inc,exd").Out);
    }

    [Fact]
    public void Config_backup_previews_then_zips_the_site_config()
    {
        var preview = _site.Run("backup", "config");
        Ok(preview);
        Assert.Contains("state/appsettings.local.json", preview.Out);
        Assert.Empty(Directory.GetFiles(_site.Backups, "*.zip"));

        Ok(_site.Run("backup", "config", "--execute"));
        using var zip = ZipFile.OpenRead(Assert.Single(Directory.GetFiles(_site.Backups, "dalrofen-config_*.zip")));
        Assert.Contains("state/appsettings.local.json", zip.Entries.Select(e => e.FullName));
    }

    [Fact]
    public void Cleanup_previews_then_deletes_what_the_retention_policy_does_not_keep()
    {
        var dir = Path.Combine(_site.Root, "old");
        Directory.CreateDirectory(dir);
        // This writes 40 files, one for each day from 40 days ago through yesterday, with 02:00 of
        // that day in the name.
        for (var day = DateTime.Today.AddDays(-40); day < DateTime.Today; day = day.AddDays(1))
            File.WriteAllText(Path.Combine(dir, $"inc_{day.AddHours(2):yyyyMMdd_HHmmss}.bkp"), "x");

        var preview = _site.Run("backup", "cleanup", "-o", dir);
        Ok(preview);
        Assert.Contains("Would delete", preview.Out);
        // The preview names what it would delete but removes nothing, so all 40 files remain.
        Assert.Equal(40, Directory.GetFiles(dir).Length);

        Ok(_site.Run("backup", "cleanup", "-o", dir, "--execute"));
        var left = Directory.GetFiles(dir).Select(Path.GetFileName).ToList();
        // The upper bound is 7 + 4 + 3 = 14.
        Assert.InRange(left.Count, 7, 14); // default policy: 7 daily, 4 weekly, 3 monthly
        // Yesterday's file is the newest one and must be kept.
        Assert.Contains($"inc_{DateTime.Today.AddDays(-1).AddHours(2):yyyyMMdd_HHmmss}.bkp", left);
    }

    [Fact]
    public void Restore_previews_refuses_another_host_and_restores_one_and_all()
    {
        Ok(_site.Run("start", "inc", "--execute"));
        Ok(_site.Run("backup", "online", "--db", "inc", "--execute"));
        var bkp = Assert.Single(Directory.GetFiles(_site.Backups, "inc_*.bkp"));

        Assert.Contains("Would restore", _site.Run("restore", "inc", "--file", bkp).Out);
        // --confirm-host must equal Environment.MachineName. A different name exits 1 before
        // anything is touched.
        var wrongHost = _site.Run("restore", "inc", "--file", bkp, "--execute", "--yes", "--confirm-host", "not-this-host");
        Assert.Equal(1, wrongHost.Exit);
        Assert.Contains("Nothing was changed", wrongHost.Out);

        var restore = _site.Run("restore", "inc", "--file", bkp, "--execute", "--yes", "--confirm-host", Environment.MachineName);
        Ok(restore);
        Assert.Contains("inc restored successfully", restore.Out);

        // The whole-box restore refuses an incomplete set unless told which databases to take.
        Assert.Equal(1, _site.Run("restore", "--all", "--from", _site.Backups).Exit);
        var all = _site.Run("restore", "--all", "--from", _site.Backups, "--db", "inc", "--execute", "--yes",
            "--confirm-host", Environment.MachineName);
        Ok(all);
        Assert.Contains("1/1 database(s) restored", all.Out);

        // An offline backup's cold-copy folder restores as well.
        Ok(_site.Run("backup", "offline", "--db", "inc", "--execute", "--yes"));
        // The cold copy is the folder Backups/inc, passed as --file instead of a .bkp.
        Ok(_site.Run("restore", "inc", "--file", Path.Combine(_site.Backups, "inc"), "--execute", "--yes",
            "--confirm-host", Environment.MachineName));
    }

    [Fact]
    public void Schedules_are_listed_through_schtasks_and_an_install_previews()
    {
        Assert.Contains("No Dalrofen DBA scheduled tasks found", _site.Run("schedule", "list").Out);

        // Without --execute, install only previews and registers nothing.
        var preview = _site.Run("schedule", "install", "--type", "online", "--at", "02:00");
        Ok(preview);
        Assert.Contains("Dalrofen DBA - Daily Backup", preview.Out);
        // The task starts the program itself, not the dotnet host.
        Assert.Contains(Path.Combine(AppContext.BaseDirectory, "installed-tool", "dalrofen-dba") + " ", preview.Out);
        // An unknown --type exits 1.
        Assert.Equal(1, _site.Run("schedule", "install", "--type", "nonsense").Exit);

        // This creates the task straight through the repo's schtasks script, with its state kept
        // under the site's state folder. List must then find it by its task name.
        StandInSite.Run("env", $"SCHTASKS_STUB_DIR=\"{Path.Combine(_site.State, "schtasks")}\" " +
            $"\"{Path.Combine(StandInSite.RepoRoot, "stubs", "windows", "schtasks")}\" " +
            "/create /tn \"Dalrofen DBA - Daily Backup\" /tr x /sc daily /st 02:00 /ru SYSTEM /f");
        Assert.Contains("Daily Backup", _site.Run("schedule", "list").Out);
    }
}
