/*
 * Exercises the structure, ai, health, backup and support commands through CliSite on a site of
 * six databases. Each test is one long sequence in which later steps depend on earlier ones.
 * Structure capture comes before extend, and the repair restores what extend left in the snapshot.
 * ai enable is refused until inc has been backed up and every broker is stopped. Runs without
 * --execute are checked to be previews that create no files or folders.
 */
using System.IO.Compression;

namespace Telvonex.Dalrofen.Dba.Tests.Jobs;

/// <summary>structure, ai, health and support, run against a stand-in site.</summary>
[Collection("SiteState")]
public sealed class StorageJobTests : IDisposable
{
    /// <summary>
    /// Each test gets its own site, disposed afterwards.
    /// </summary>
    private readonly CliSite _site = new();

    public void Dispose() => _site.Dispose();

    /// <summary>
    /// The helper asserts a zero exit, with the full output as the failure message.
    /// </summary>
    private static void Ok(CliResult r) => Assert.True(r.Exit == 0, r.All);

    [Fact]
    public void Structure_capture_extend_repair_and_relocate_with_the_brokers_down()
    {
        var st = Path.Combine(_site.Data, "inc.st");
        // Before any capture, structure status does not report a current snapshot.
        Assert.DoesNotContain("current", _site.Run("structure", "status").Out);
        Ok(_site.Run("structure", "capture"));
        // Without --execute, capture is only a preview, and no structure folder appears.
        Assert.False(Directory.Exists(Path.Combine(_site.Data, "structure")));
        Ok(_site.Run("structure", "capture", "--execute"));
        // One .st file is captured per database, so the six databases give six files.
        Assert.Equal(6, Directory.GetFiles(Path.Combine(_site.Data, "structure"), "*.st").Length);
        Assert.Contains("current", _site.Run("structure", "status").Out);

        // extend without --area exits 1 before doing anything.
        var noArea = _site.Run("structure", "extend", "inc", "--size", "2048");
        Assert.Equal(1, noArea.Exit);
        Assert.Contains("--area is required", noArea.Out);
        var preview = _site.Run("structure", "extend", "inc", "--area", "Data", "--size", "2048");
        Ok(preview);
        // The preview shows the line extend would add to inc.st, but the extent file itself is not
        // created.
        Assert.Contains("inc.d5 f 2048", preview.Out);
        Assert.False(File.Exists(Path.Combine(_site.Data, "inc.d5")));
        Ok(_site.Run("structure", "extend", "inc", "--area", "Data", "--size", "2048", "--execute", "--yes"));
        Assert.True(File.Exists(Path.Combine(_site.Data, "inc.d5")));
        // The executed extend creates the extent file and writes its line into inc.st.
        Assert.Contains("inc.d5 f 2048", File.ReadAllText(st));

        // A damaged .st comes back from the snapshot that extend refreshed.
        File.WriteAllText(st, "garbage\n");
        // Repair is blocked without a recent backup and exits 1.
        var gated = _site.Run("structure", "repair", "inc", "--execute");
        Assert.Equal(1, gated.Exit);
        Assert.Contains("No recent backup", gated.Out);
        // Skipping the backup check lets the repair run. The restored inc.st has the extent line
        // that extend added.
        Ok(_site.Run("structure", "repair", "inc", "--execute", "--skip-backup-check"));
        Assert.Contains("inc.d5 f 2048", File.ReadAllText(st));

        // relocate without a --to directory prints its requirement.
        Assert.Contains("--to <directory> is required", _site.Run("structure", "relocate", "inc").Out);
        var moved = Path.Combine(_site.Root, "moved");
        Directory.CreateDirectory(moved);
        // Every inc file except the .st and .lg is copied into the target folder, so relocate
        // finds the data there.
        foreach (var f in Directory.GetFiles(_site.Data, "inc.*").Where(f => !f.EndsWith(".st") && !f.EndsWith(".lg")))
            File.Copy(f, Path.Combine(moved, Path.GetFileName(f)));
        // Here --to comes before the database name, the reverse of the other commands in this
        // test.
        Ok(_site.Run("structure", "relocate", "--to", moved, "inc", "--execute", "--yes", "--skip-backup-check"));
        // The inc.st written in the target folder now names that folder for the b extent.
        Assert.Contains($"b {moved}/inc.b1", File.ReadAllText(Path.Combine(moved, "inc.st")));
    }

    [Fact]
    public void Health_then_after_imaging_enable_switch_archive_and_a_support_bundle()
    {
        // After-imaging starts off on all six databases.
        Assert.Contains("After-imaging is off on 6", _site.Run("ai", "status").Out);
        // Enabling after-imaging before any backup is refused with exit 1.
        var noBackup = _site.Run("ai", "enable", "inc", "--execute", "--yes", "--size", "16");
        Assert.Equal(1, noBackup.Exit);
        Assert.Contains("must be backed up", noBackup.Out);

        // inc is started so health can read it.
        Ok(_site.Run("start", "inc", "--execute"));
        var health = _site.Run("health", "inc");
        Ok(health);
        Assert.DoesNotContain("could not be read", health.Out);
        var json = _site.Run("health", "inc", "--json");
        Ok(json);
        // The JSON is an array with exactly one element, because one database was asked for.
        var read = Assert.Single(System.Text.Json.Nodes.JsonNode.Parse(json.Out)!.AsArray())!;
        Assert.Equal(("inc", true), ((string)read["database"]!, (bool)read["reachable"]!));
        // The password comes from this variable for this run only. A wrong value makes inc
        // unreadable and the run exit 1.
        var wrong = _site.RunWith(new Dictionary<string, string> { ["DALROFEN_DBA_DBPASSWORD"] = "wrong" }, "health", "inc");
        Assert.Equal(1, wrong.Exit);
        Assert.Contains("1 database(s) could not be read", wrong.Out);

        // An online backup while inc runs meets the backup requirement for ai enable.
        Ok(_site.Run("backup", "online", "--db", "inc", "--execute"));
        // With the backup done, enable is still refused while a broker is running.
        Assert.Contains("needs every broker stopped", _site.Run("ai", "enable", "inc", "--execute", "--yes").Out);
        Ok(_site.Run("stop", "--execute"));
        Ok(_site.Run("ai", "enable", "inc", "--execute", "--yes", "--size", "16"));
        // Six off became five, so inc is now on.
        Assert.Contains("After-imaging is off on 5", _site.Run("ai", "status").Out);

        Assert.Contains("inc — switched to the next extent", _site.Run("ai", "switch", "--execute").Out);
        var archive = Path.Combine(_site.Root, "ai-archive");
        // Without --execute, archive only lists what it would copy, and the target folder is not
        // created.
        Assert.Contains("would be copied", _site.Run("ai", "archive", "--to", archive).Out);
        Assert.False(Directory.Exists(archive));
        Ok(_site.Run("ai", "archive", "--to", archive, "--execute"));
        Assert.True(File.Exists(Path.Combine(archive, "inc.a1.1")));

        var bundles = Path.Combine(_site.Root, "support");
        // -o sets the folder where the support bundle is written.
        Ok(_site.Run("support", "-o", bundles));
        // Exactly one zip matching the bundle name pattern is expected.
        using var zip = ZipFile.OpenRead(Assert.Single(Directory.GetFiles(bundles, "dalrofen-support-*.zip")));
        var names = zip.Entries.Select(e => e.FullName).ToList();
        Assert.Contains("database-logs/inc.lg", names);
        using var summary = new StreamReader(zip.GetEntry("summary.txt")!.Open());
        // All brokers were stopped before after-imaging was enabled, so the summary reports INC as
        // not running.
        Assert.Contains("INC is not running", summary.ReadToEnd());
    }
}
