namespace Telvonex.Dalrofen.Dba.Tests.Jobs;

/// <summary>
/// schema init, compare, migrate, update, apply, record, status, absorb and manifest, and
/// backup schema, run as a user runs them against a stand-in site.
/// </summary>
[Collection("SiteState")]
public sealed class SchemaJobTests
{
    private static readonly string Reference =
        Path.Combine(StandInSite.RepoRoot, "Telvonex.Dalrofen.Dba.Schema", "schemas", "v6-multicurrency");
    private static readonly string ReferenceDf = Path.Combine(Reference, "databases", "inc", "SchemaVersion.df");

    [Fact]
    public void A_table_the_reference_has_is_found_generated_loaded_online_and_offline_and_stamped()
    {
        // Four databases carry the reference's SchemaVersion table; inc and exd lack it.
        using var site = new CliSite($"--dbs dalrofen,rec,hrs,arc --df \"{ReferenceDf}\"");
        var (made, output) = StandInSite.Run("python3",
            $"\"{Path.Combine(StandInSite.RepoRoot, "stubs", "openedge", "make-site")}\" \"{site.Root}\" --dbs inc,exd --port-base {site.PortBase}");
        Assert.True(made == 0, output);

        // compare reads stored .df files; --live reads the databases themselves.
        Directory.CreateDirectory(Path.Combine(site.Root, "dba", "df"));
        File.Copy(ReferenceDf, Path.Combine(site.Root, "dba", "df", "dalrofen.df"));
        var stored = site.Run("schema", "compare", "--db", "dalrofen,inc");
        Assert.Equal(0, stored.Exit);
        Assert.Equal("1", Row(stored.Out, "Matching")[1]);
        Assert.Equal("1", Row(stored.Out, "Apply (safe to add)")[1]);

        var live = site.Run("schema", "compare", "--live", "--db", "inc");
        Assert.Equal(0, live.Exit);
        Assert.Equal("singleuser-ro", Row(live.Out, "inc")[1]);
        Assert.Equal("1", Row(live.Out, "Apply (safe to add)")[1]);
        Assert.Contains("Not configured here, skipped: nosuchdb",
            site.Run("schema", "compare", "--live", "--db", "nosuchdb").Out);

        // update previews what it would load and changes nothing; --execute wants elevation.
        var preview = site.Run("schema", "update");
        Assert.Equal(0, preview.Exit);
        Assert.Matches(@"inc\s+SchemaVersion: new table", preview.Out);
        Assert.Contains("Nothing was changed.", preview.Out);
        var elevated = site.Run("schema", "update", "--execute", "--yes");
        Assert.Equal(1, elevated.Exit);
        Assert.Contains("requires Administrator", elevated.All);

        // migrate writes apply.df only for the databases that differ.
        Assert.Equal(0, site.Run("schema", "migrate", "--live", "--execute").Exit);
        var migrations = Path.Combine(site.Root, "configs", "migrations");
        Assert.Equal(["exd", "inc"], Directory.GetFiles(migrations, "apply.df", SearchOption.AllDirectories)
            .Select(f => Path.GetFileName(Path.GetDirectoryName(f))).Order());
        // --tables without a database: its value is no database name, so every database is meant.
        Assert.Contains("Would apply to 2 database(s)", site.Run("schema", "apply", "--tables", "SchemaVersion").Out);

        // apply online into a running inc (after the missing-backup refusal), offline into exd.
        Assert.Equal(0, site.Run("start", "inc", "--execute").Exit);
        Assert.Equal(0, site.Run("start", "exd", "--execute").Exit);
        var refused = site.Run("schema", "apply", "inc", "--execute", "--yes");
        Assert.Equal(1, refused.Exit);
        Assert.Contains("No recent backup", refused.Out);
        var online = site.Run("schema", "apply", "inc", "--execute", "--yes", "--skip-backup-check");
        Assert.Equal(0, online.Exit);
        Assert.Contains("1/1 database(s) applied successfully", online.Out);
        var offline = site.Run("schema", "apply", "exd", "--offline", "--execute", "--yes", "--skip-backup-check");
        Assert.Equal(0, offline.Exit);
        Assert.Contains("Stop — brokers stopped", offline.Out);
        Assert.Contains("Start — brokers started", offline.Out);
        Assert.Equal("0", Row(site.Run("schema", "compare", "--live", "--db", "inc,exd").Out, "Apply (safe to add)")[1]);
        // migrate again: nothing is left to apply, so no apply.df of the first run stays behind as pending.
        Assert.Contains("No changes to generate", site.Run("schema", "migrate", "--live", "--db", "inc,exd", "--execute").Out);
        Assert.Empty(Directory.GetFiles(migrations, "apply.df", SearchOption.AllDirectories));

        // record stamps by hand; status reads the stamp from each database.
        Assert.Equal(1, site.Run("schema", "record", "inc").Exit);
        var record = site.Run("schema", "record", "inc", "--version", "v6-hand", "--execute");
        Assert.Equal(0, record.Exit);
        Assert.Contains("Stamped 'v6-hand' in the inc database", record.Out);
        var status = site.Run("schema", "status");
        Assert.Equal(0, status.Exit);
        Assert.StartsWith("v6-hand", Row(status.Out, "inc")[5]);
        Assert.StartsWith("v6-multicurrency", Row(status.Out, "exd")[5]);
        Assert.StartsWith("stampunreadable", Row(status.Out, "dalrofen")[5]);
    }

    [Fact]
    public void Absorb_and_manifest_edit_a_reference_tree_on_disk()
    {
        using var site = new CliSite("--dbs inc");
        var target = Path.Combine(site.Root, "checkout");
        Directory.CreateDirectory(Path.Combine(target, "db", "schema"));
        StandInSite.Run("cp", $"-r \"{Reference}\" \"{Path.Combine(target, "db", "schema")}\"");
        var tree = Path.Combine(target, "db", "schema", "v6-multicurrency");
        // The donor is inc's live schema as backup schema dumps it: the site's Parameter table.
        Assert.Equal(0, site.Run("backup", "schema", "inc", "--execute").Exit);
        var donor = Path.Combine(site.Backups, "schema", "inc", "inc.df");

        Assert.Equal(1, site.Run("schema", "absorb", Path.Combine(site.Root, "nope.df"), "--target", target).Exit);
        var preview = site.Run("schema", "absorb", donor, "--target", target);
        Assert.Equal(0, preview.Exit);
        Assert.Equal("1", Row(preview.Out, "inc")[1]);
        Assert.False(File.Exists(Path.Combine(tree, "databases", "inc", "Parameter.df")));

        var absorbed = site.Run("schema", "absorb", donor, "--target", target, "--execute");
        Assert.Equal(0, absorbed.Exit);
        Assert.Contains("manifest.json — revision 1 → 2", absorbed.Out);
        Assert.True(File.Exists(Path.Combine(tree, "databases", "inc", "Parameter.df")));

        Assert.Contains("matches the tree (revision 2)", site.Run("schema", "manifest", "--target", target).Out);
        var edited = Path.Combine(tree, "databases", "rec", "SchemaVersion.df");
        File.WriteAllText(edited, File.ReadAllText(edited).Replace("x(30)", "x(40)"));
        Assert.Contains("Would rewrite", site.Run("schema", "manifest", "--target", target).Out);
        var rewritten = site.Run("schema", "manifest", "--target", target, "--execute");
        Assert.Equal(0, rewritten.Exit);
        Assert.Contains("revision 2 → 3", rewritten.Out);
        Assert.Equal(1, site.Run("schema", "manifest", "--target", site.Data).Exit);
    }

    [Fact]
    public void Init_writes_the_tracking_df_and_backup_schema_dumps_each_database()
    {
        using var site = new CliSite();
        var df = Path.Combine(site.Root, "configs", "schema", "SchemaVersion.df");
        Assert.Equal(0, site.Run("schema", "init").Exit);
        Assert.False(File.Exists(df));
        Assert.Equal(0, site.Run("schema", "init", "--execute").Exit);
        Assert.Contains("ADD TABLE \"SchemaVersion\"", File.ReadAllText(df));

        var schemaDir = Path.Combine(site.Backups, "schema");
        var all = site.Run("backup", "schema", "--execute");
        Assert.Equal(0, all.Exit);
        Assert.Contains("6 tables across 6 databases", all.Out);
        Assert.True(File.Exists(Path.Combine(schemaDir, "arc", "arc.df")));

        var split = site.Run("backup", "schema", "inc", "--per-table", "--execute");
        Assert.Equal(0, split.Exit);
        Assert.True(File.Exists(Path.Combine(schemaDir, "inc", "Parameter.df")));

        var unknown = site.Run("backup", "schema", "nosuchdb", "--execute");
        Assert.Equal(1, unknown.Exit);
        Assert.Contains("Unknown database: nosuchdb", unknown.Out);
    }

    /// <summary>
    /// The cells of the first table row whose first cell is <paramref name="first"/>, with a cell's
    /// wrapped lines (the tables print 80 columns wide) joined without spaces.
    /// </summary>
    private static string[] Row(string output, string first)
    {
        string[]? row = null;
        foreach (var line in output.Split('\n'))
        {
            var cells = line.Split('│');
            if (cells.Length < 3) { if (row != null) break; continue; }
            cells = cells[1..^1].Select(c => c.Trim()).ToArray();
            if (row is null) { if (cells[0] == first) row = cells; continue; }
            if (cells[0].Length > 0) break;
            for (var i = 0; i < cells.Length && i < row.Length; i++) row[i] += cells[i];
        }
        return row ?? throw new Xunit.Sdk.XunitException($"no table row '{first}' in:\n{output}");
    }
}
