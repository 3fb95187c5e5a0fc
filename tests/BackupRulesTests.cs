/*
 * Tests the backup rules: which backups retention keeps, how a restore plan picks and dates files,
 * the free-space margin, how the scheduler's task list is read, and a full restore against a
 * StandInSite. Retention and restore tests build real files in a temporary directory, named the
 * way backups are named, and inspect what the services keep or delete. Scheduler tests put a fake
 * schtasks script first on PATH that logs its arguments. Tests that change PATH or TZ share the
 * ProcessEnvironment collection, which runs them one at a time.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Backup;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Infrastructure.Scheduling;

namespace Telvonex.Dalrofen.Dba.Tests;

/// <summary>
/// The rules backups, restores and schedules rest on: retention classes, restore planning and
/// spread, the space check, and reading the scheduler's task list.
/// </summary>
public sealed class BackupRulesTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own empty directory and
    /// never sees another test's files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ef-backup-").FullName;

    /// <summary>
    /// Recursive, because some tests also create cold copy folders in it.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>A probkup file named the way BackupService names it (local time).</summary>
    private string Bkp(string db, DateTime local, int bytes = 10)
    {
        // For example, "inc" at 2026-01-05 02:00 gives inc_20260105_020000.bkp, the stamp the
        // retention rules read.
        var path = Path.Combine(_dir, $"{db}_{local:yyyyMMdd_HHmmss}.bkp");
        // The files hold zeros. Only their size matters, because it feeds the freed-byte totals.
        File.WriteAllBytes(path, new byte[bytes]);
        return path;
    }

    /// <summary>
    /// A class set to zero keeps nothing by itself. For example, (0, 0, 2) keeps only the two
    /// monthly picks.
    /// </summary>
    private static RetentionCleanupService Retention(int daily, int weekly, int monthly) =>
        new(new RetentionPolicy { KeepDaily = daily, KeepWeekly = weekly, KeepMonthly = monthly },
            NullLogger<RetentionCleanupService>.Instance);

    // Backups of "inc" every day at 02:00 and 14:00 from Mon 2026-01-05 to Sun 2026-02-15 (6 ISO weeks, 2 months).
    private List<string> SixWeeksOfBackups()
    {
        // Jan 5 to Feb 15 is 42 days, so the list holds 84 files.
        var paths = new List<string>();
        for (var day = new DateTime(2026, 1, 5); day <= new DateTime(2026, 2, 15); day = day.AddDays(1))
        {
            paths.Add(Bkp("inc", day.AddHours(2)));
            paths.Add(Bkp("inc", day.AddHours(14)));
        }
        return paths;
    }

    /// <summary>
    /// The kept set is the union of the daily, weekly and monthly picks. For (2, 1, 2), daily keeps
    /// Feb 15 and Feb 14, weekly keeps Feb 15, and monthly keeps Feb 15 and Jan 31, giving three
    /// files.
    /// </summary>
    [Theory]
    // Only the newest backup of each kept day survives, never the 02:00 one of the same day.
    [InlineData(3, 0, 0, "20260215_140000,20260214_140000,20260213_140000")]
    // Weekly keeps each ISO week's newest (Sundays); the daily and weekly sets overlap on the newest day.
    [InlineData(1, 3, 0, "20260215_140000,20260208_140000,20260201_140000")]
    // Monthly: January's newest is its last day; February's is the newest overall.
    [InlineData(0, 0, 2, "20260215_140000,20260131_140000")]
    [InlineData(2, 1, 2, "20260215_140000,20260214_140000,20260131_140000")]
    public void Retention_keeps_the_newest_backup_of_each_recent_day_week_and_month(int daily, int weekly, int monthly, string kept)
    {
        var all = SixWeeksOfBackups();

        // The last list names the databases whose backups are grouped; the presentation text is
        // not checked here.
        var (toDelete, toKeep, _) = Retention(daily, weekly, monthly).Analyze(_dir, null, ["inc"]);

        Assert.Equal(kept.Split(',').Select(k => Path.Combine(_dir, $"inc_{k}.bkp")).Order(), toKeep.Select(c => c.Path).Order());
        // Every file ends up in exactly one list: both counts add up to 84, and no path is both
        // kept and deleted.
        Assert.Equal(all.Count, toDelete.Count + toKeep.Count);
        Assert.DoesNotContain(toDelete, c => toKeep.Any(k => k.Path == c.Path));
    }

    [Fact]
    public void Retention_never_deletes_a_backup_that_another_known_database_keeps()
    {
        // "a_b_<stamp>.bkp" also starts with "a_", so the rollup counts it for "a" too.
        var other = Bkp("a_b", new DateTime(2026, 1, 1, 2, 0, 0));
        // "a" has two backups and keeps one daily, so only this older one may go, even though
        // "a_b" has the same stamp.
        var old = Bkp("a", new DateTime(2026, 1, 1, 2, 0, 0));
        var newest = Bkp("a", new DateTime(2026, 1, 2, 2, 0, 0));

        // Only "a" is cleaned, but "a_b" is listed as known, so its file is not counted as a
        // backup of "a".
        var (toDelete, _, _) = Retention(1, 0, 0).Analyze(_dir, ["a"], ["a", "a_b"]);

        Assert.Equal([old], toDelete.Select(c => c.Path));
        Assert.True(File.Exists(other) && File.Exists(newest));
    }

    [Fact]
    public async Task Retention_counts_a_cold_copy_folder_and_deletes_it_whole()
    {
        // The folder named after the database, with a marker holding its time, counts as one
        // backup of "inc".
        var cold = Path.Combine(_dir, "inc");
        Directory.CreateDirectory(cold);
        File.WriteAllBytes(Path.Combine(cold, "inc.db"), new byte[100]);
        File.WriteAllBytes(Path.Combine(cold, "inc.d1"), new byte[300]);
        BackupFolder.WriteMarker(cold, new DateTime(2025, 12, 1, 1, 0, 0, DateTimeKind.Utc));
        // The marker file is part of the folder and is freed with it.
        var folderBytes = 400 + new FileInfo(Path.Combine(cold, BackupFolder.MarkerFileName)).Length;
        // The newest .bkp is an hour old and is the one daily survivor, so the older folder is
        // deleted.
        var newest = Bkp("inc", DateTime.Now.AddHours(-1), bytes: 50);
        var service = Retention(1, 0, 0);

        var (toDelete, toKeep, presentation) = service.Analyze(_dir, null, ["inc"]);
        // DeleteAsync returns how many entries were removed and the total bytes freed.
        var (deleted, freed) = await service.DeleteAsync(toDelete);

        var gone = Assert.Single(toDelete);
        Assert.True(gone.IsDirectory);
        Assert.Equal(newest, Assert.Single(toKeep).Path);
        Assert.Contains("inc: 2 backup(s) — keep 1, delete 1", presentation);
        // The bytes freed are the whole folder: 100 + 300 data bytes plus the marker file's
        // length.
        Assert.Equal((1, folderBytes), (deleted, freed));
        Assert.False(Directory.Exists(cold));
        Assert.True(File.Exists(newest));
    }

    [Fact]
    public void Restore_plan_takes_each_databases_newest_backup_and_reports_the_spread_and_the_gaps()
    {
        // Every tuple shares this file time, so only the bare name's date comes from it.
        var mtime = new DateTime(2026, 1, 3, 9, 0, 0, DateTimeKind.Utc);
        (string, string, long, DateTime) F(string name) => (name, "/b/" + name, 5, mtime);

        // notes.txt is not a .bkp file and shows up in no list; "other" is a backup of a database
        // not asked for.
        var plan = RestorePlanner.Plan(
            [F("inc_20260101_020000.bkp"), F("inc_20260102_020000.bkp"), F("exd_20260101_230000.bkp"),
             F("exd.bkp"), F("notes.txt"), F("other_20260101_020000.bkp")],
            ["inc", "exd", "rec"]);

        // For inc, the Jan 2 stamp beats Jan 1. For exd, the bare file dated Jan 3 beats the Jan 1
        // 23:00 stamp.
        Assert.Equal(["/b/inc_20260102_020000.bkp", "/b/exd.bkp"], plan.Items.Select(i => i.Path));
        // "rec" has no file, so the plan is incomplete.
        Assert.Equal(["rec"], plan.Missing);
        Assert.Equal(["other_20260101_020000.bkp"], plan.Ignored);
        Assert.False(plan.IsComplete);
        // The bare "exd.bkp" is dated by its own file time, 2026-01-03 09:00 UTC.
        Assert.Equal(mtime - new DateTime(2026, 1, 2, 2, 0, 0, DateTimeKind.Local).ToUniversalTime(), plan.Spread);
    }

    /// <summary>
    /// A backup fits only when free space is at least 110% of the size required. For 1000 bytes
    /// that is 1100, so 1099 falls short by 1.
    /// </summary>
    [Theory]
    [InlineData(1000, 1100, true, 0)]
    [InlineData(1000, 1099, false, 1)]
    [InlineData(0, 0, true, 0)]
    public void Space_check_needs_ten_percent_headroom(long required, long free, bool fits, long shortfall)
    {
        // The empty dictionary holds the per-database sizes, which this check does not need.
        var check = new BackupService.SpaceCheck(required, free, "/b", new Dictionary<string, long>());
        Assert.Equal((fits, shortfall), (check.Fits, check.ShortfallBytes));
    }
}

/// <summary>
/// Tests that change process-wide state (PATH, the local time zone) and so run alone.
/// </summary>
[CollectionDefinition("ProcessEnvironment", DisableParallelization = true)]
public sealed class ProcessEnvironmentCollection;

/// <summary>The restore plan under a local time zone that is not UTC.</summary>
[Collection("ProcessEnvironment")]
public sealed class RestorePlanTimeZoneTests
{
    [Fact]
    public void Restore_plan_reads_the_backup_stamp_as_the_local_time_it_was_written_in()
    {
        // TZ is saved here and put back in the finally block. ClearCachedData makes TimeZoneInfo
        // read the new zone instead of a cached one.
        var tz = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        TimeZoneInfo.ClearCachedData();
        try
        {
            // BackupService names its files with DateTime.Now: 02:30 in Tokyo is 17:30 UTC the day before.
            var plan = RestorePlanner.Plan([("inc_20260701_023000.bkp", "/b/inc_20260701_023000.bkp", 1, DateTime.UtcNow)], ["inc"]);

            // The stamp is read as Tokyo time and turned into UTC, which is 9 hours earlier.
            Assert.Equal(new DateTime(2026, 6, 30, 17, 30, 0, DateTimeKind.Utc), Assert.Single(plan.Items).WhenUtc);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", tz);
            TimeZoneInfo.ClearCachedData();
        }
    }
}

/// <summary>
/// TaskSchedulerService against a fake <c>schtasks</c> on PATH that prints a fixed task list and
/// logs every call.
/// </summary>
[Collection("ProcessEnvironment")]
public sealed class TaskListTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ef-schtasks-").FullName;
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public TaskListTests()
    {
        // The script logs each argument followed by "|" on one line, prints tasks.csv only for
        // /query, and always exits 0.
        var fake = Path.Combine(_dir, "schtasks");
        File.WriteAllText(fake,
            "#!/bin/sh\n" +
            $"printf '%s|' \"$@\" >> '{_dir}/calls.log'; echo >> '{_dir}/calls.log'\n" +
            $"[ \"$1\" = /query ] && cat '{_dir}/tasks.csv'\nexit 0\n");
        // Without the execute bit, the process start cannot run the script.
        File.SetUnixFileMode(fake, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // A header row, then two of this tool's tasks around one that is not. Fields are quoted,
        // with doubled quotes inside Task To Run.
        File.WriteAllText(Path.Combine(_dir, "tasks.csv"),
            "\"HostName\",\"TaskName\",\"Next Run Time\",\"Status\",\"Last Run Time\",\"Last Result\",\"Task To Run\",\"Run As User\"\r\n" +
            "\"DB01\",\"\\Dalrofen DBA - Daily Backup\",\"3/11/2026 2:00:00 AM\",\"Ready\",\"3/10/2026 2:00:01 AM\",\"1\",\"\"\"C:\\dba\\dalrofen-dba.exe\"\" backup online, then \"\"x\"\"\",\"SYSTEM\"\r\n" +
            "\"DB01\",\"\\Microsoft\\Windows\\Defrag\",\"N/A\",\"Ready\",\"N/A\",\"0\",\"defrag.exe\",\"SYSTEM\"\r\n" +
            "\"DB01\",\"\\Dalrofen DBA - AI Switch\",\"3/10/2026 1:00:00 PM\",\"Ready\",\"N/A\",\"267011\",\"x\",\"svc_dba\"\r\n");
        // Putting the directory first makes this script the schtasks that is found.
        Environment.SetEnvironmentVariable("PATH", _dir + Path.PathSeparator + _path);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Directory.Delete(_dir, recursive: true);
    }

    private static TaskSchedulerService Service() => new(NullLogger<TaskSchedulerService>.Instance);

    [Fact]
    public async Task Task_list_binds_columns_by_header_and_keeps_only_this_tools_tasks()
    {
        var result = await Service().ListTasksAsync();

        Assert.True(result.Success);
        // The Defrag row is dropped, and names keep their leading backslash.
        Assert.Equal(["\\Dalrofen DBA - Daily Backup", "\\Dalrofen DBA - AI Switch"], result.Tasks.Select(t => t.Name));
        var backup = result.Tasks[0];
        Assert.Equal(("3/11/2026 2:00:00 AM", "SYSTEM", "1"), (backup.NextRunTime, backup.RunAsUser, backup.LastResult));
        // The CSV's doubled quotes come back as single quotes.
        Assert.Equal("\"C:\\dba\\dalrofen-dba.exe\" backup online, then \"x\"", backup.CommandLine);
        // A Last Result of "1" counts as a failed run; the test expects the row with 267011 not to
        // count as one.
        Assert.Equal([true, false], result.Tasks.Select(t => t.LastRunFailed));
    }

    [Fact]
    public async Task Removing_every_task_deletes_each_listed_task_by_its_own_name()
    {
        var results = await Service().RemoveAllTasksAsync();

        // Each log line is the arguments joined by "|" in the order they were passed.
        var deletes = File.ReadAllLines(Path.Combine(_dir, "calls.log")).Where(l => l.StartsWith("/delete|")).ToList();
        Assert.Equal(["/delete|/tn|\\Dalrofen DBA - Daily Backup|/f|", "/delete|/tn|\\Dalrofen DBA - AI Switch|/f|"], deletes);
        Assert.All(results, r => Assert.True(r.Success));
    }

    [Fact]
    public async Task A_task_started_at_boot_is_created_without_the_start_time_a_daily_task_gets()
    {
        Assert.True((await Service().CreateTaskAsync("Boot Start", "/opt/dba/dalrofen-dba", "start", "onstart")).Success);
        Assert.True((await Service().CreateTaskAsync("Daily Backup", "/opt/dba/dalrofen-dba", "backup online", "daily")).Success);

        var creates = File.ReadAllLines(Path.Combine(_dir, "calls.log")).Where(l => l.StartsWith("/create|")).ToList();
        // The "onstart" task is created without "/st 02:00", and the "daily" task is created with
        // it.
        Assert.Equal([false, true], creates.Select(c => c.Contains("|/st|02:00|")));
    }
}

/// <summary>Restores run against the OpenEdge stand-in (stubs/openedge).</summary>
public sealed class RestoreStandInTests
{
    [Fact]
    public async Task A_restore_brings_back_the_primary_broker_and_no_sql_broker_that_is_not_configured()
    {
        await using var site = new StandInSite("inc");
        // The broker has to be running before an online backup can be taken.
        Assert.True((await site.Processes.StartPrimaryAsync("inc")).Success);
        var backups = new BackupService(NullLogger<BackupService>.Instance, site.Env, site.Cluster, site.Processes);
        var backup = Assert.Single((await backups.RunOnlineBackupAsync(["inc"])).DatabaseResults).BackupFilePath!;

        Assert.True(await backups.RestoreAsync("inc", backup));

        var ports = await site.Processes.GetAllPortStatusAsync();
        Assert.True(ports.Single(p => p.DatabaseName == "inc" && p.BrokerType == BrokerType.FourGL).IsOpen);
        var db = site.Cluster.Databases["inc"];
        // No SQL broker is configured, so after the restore its port must stay closed. The check
        // waits at most one second.
        Assert.Null(db.SqlBrokerConfig);
        Assert.False(await OeProcessManager.IsPortOpenAsync("127.0.0.1", db.SqlPort, TimeSpan.FromSeconds(1)));
    }
}
