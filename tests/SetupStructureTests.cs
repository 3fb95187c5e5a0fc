/*
 * Tests the rules behind structure changes, firewall and port reservation output, and support
 * bundle redaction, mostly as pure functions over inline text. Each test instance gets its own
 * temporary folder, deleted in Dispose. St builds a parsed structure file whose extents lie in
 * that folder, so Rewrite and ExtentPlanner work against real paths and an injected file-exists
 * check. Only the extension test uses a live StandInSite, to show that planning leaves the .st
 * file untouched. The netsh tests feed captured command output to FirewallService.ParseRules and
 * to the WindowsPortReservations parsers.
 */
using System.IO.Compression;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Firewall;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Infrastructure.Structure;
using Telvonex.Dalrofen.Dba.Infrastructure.Support;
using static Telvonex.Dalrofen.Dba.Infrastructure.Processes.WindowsPortReservations;

namespace Telvonex.Dalrofen.Dba.Tests;

/// <summary>
/// The rules under setup, structure and support: .st parsing and rewriting, extent planning,
/// netsh firewall rules and port exclusion ranges, and the support bundle's redaction.
/// </summary>
public class SetupStructureTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a separate folder and no files
    /// are shared.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("dba-setup-").FullName;

    /// <summary>
    /// The recursive delete also removes any zip or subfolder a test created.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string P(string file) => Path.Combine(_dir, file);

    /// <summary>A .st with two data areas in this test's folder: "Data" all fixed, "Index" ending variable.</summary>
    private StructureFile St(params string[] extra) => StructureFileParser.ParseLines("inc", P("inc.st"),
    [
        "# inc structure",
        $"b {P("inc.b1")}",
        $"d \"Schema Area\":6,32;1 {P("inc.d1")}",
        $"d \"Data\":7,64;8 {P("inc_7.d2")} f 1024",
        $"d \"Data\":7,64;8 {P("inc_7.d3")} f 2048",
        $"d \"Index\":8,1;8 {P("inc_8.d4")} f 512",
        $"d \"Index\":8,1;8 {P("inc_8.d5")}",
        .. extra,
    ]);

    // ── StructureFileParser ─────────────────────────────────────────────

    [Theory]
    [InlineData("# a comment", null, null, null, false, null)]
    [InlineData("   ", null, null, null, false, null)]
    [InlineData("b /db/inc.b1", ExtentType.BeforeImage, null, "/db/inc.b1", false, null)]
    [InlineData("d \"Data\":7,64;8 /db/inc_7.d1 f 1024", ExtentType.Data, "Data", "/db/inc_7.d1", true, 1024L)]
    [InlineData("d \"Data\":7,64;8 \"/my db/inc_7.d2\"", ExtentType.Data, "Data", "/my db/inc_7.d2", false, null)]
    [InlineData("a /db/ai f 2048", ExtentType.AfterImage, null, "/db/ai", true, 2048L)]
    public void ParseLine_reads_type_area_path_and_fixed_size(string line, ExtentType? type, string? area,
        string? path, bool isFixed, long? blocks)
    {
        // The line number 3 is only passed through to LineNumber. Comments and blank lines yield
        // null. A quoted path loses its quotes. "f 1024" sets IsFixed with 1024 blocks. A data
        // line without "f" leaves the size null, and a "b" line has no area name.
        var e = StructureFileParser.ParseLine(line, 3);
        if (type is null) { Assert.Null(e); return; }
        Assert.NotNull(e);
        Assert.Equal((type.Value, area, path, isFixed, blocks, 3), (e.Type, e.AreaName, e.Path, e.IsFixed, e.SizeBlocks, e.LineNumber));
    }

    [Fact]
    public void Rewrite_moves_only_extents_under_the_old_directory_and_keeps_other_lines()
    {
        // A folder outside the test folder holds an extent that Rewrite must leave where it is.
        var other = Path.Combine(Path.GetTempPath(), "elsewhere");
        var file = St($"d \"Data\":7,64;8 {Path.Combine(other, "inc_7.d9")}");
        var target = Path.Combine(_dir, "moved");

        // Moves every extent under _dir to target and returns the new text with the count of lines
        // changed.
        var (content, changed) = StructureFileParser.Rewrite(file, target, _dir);

        var lines = content.Split(Environment.NewLine);
        // Six lines change: the b1 line, the Schema Area line and the four Data and Index extents,
        // all under _dir. The comment and the extra d9 line do not.
        Assert.Equal(6, changed);
        Assert.Equal("# inc structure", lines[0]);
        // lines[3] is the first Data extent. Its area spec ":7,64;8" and "f 1024" survive, and
        // only the folder changes.
        Assert.Equal($"d \"Data\":7,64;8 {Path.Combine(target, "inc_7.d2")} f 1024", lines[3]);
        // lines[7] is the extra line, still pointing at the other folder.
        Assert.Contains(Path.Combine(other, "inc_7.d9"), lines[7]);
    }

    // ── ExtentPlanner ───────────────────────────────────────────────────

    [Theory]
    [InlineData(null, "--area is required")]
    [InlineData("Nope", "no data area named 'Nope'")]
    [InlineData("Index", "already grows on demand")]
    public void Plan_refuses_what_it_cannot_work_out(string? area, string reason)
    {
        // Each case is refused with a reason and no plan. A missing area is refused, and so is an
        // unknown area. So is a fixed extension of Index, whose last extent is variable and
        // already grows.
        var (plan, error) = ExtentPlanner.Plan(St(), area, null, false, null, null, _ => false);
        Assert.Null(plan);
        Assert.Contains(reason, error);
    }

    [Fact]
    public void Plan_fixed_extent_inherits_the_last_size_and_takes_the_next_free_number()
    {
        // inc.d6 is already on disk, so the next free name is inc.d7.
        var (plan, error) = ExtentPlanner.Plan(St(), "data", null, false, null, 4096, p => p == P("inc.d6"));

        // The area is given as "data" and still resolves to Data, so the name match is
        // case-insensitive.
        Assert.Null(error);
        Assert.Equal("Data", plan!.AreaName);
        // The .st uses d1 to d5 and the exists check reports inc.d6 on disk, so the next free
        // extent number is 7.
        Assert.Equal(P("inc.d7"), plan.ExtentPath);
        // With no size given, the plan copies the last Data extent (2048), not the first (1024).
        Assert.Equal(2048, plan.SizeBlocks);
        // AddStContent is the single line to add, repeating the area's spec and ending with a
        // newline.
        Assert.Equal($"d \"Data\":7,64;8 {P("inc.d7")} f 2048" + Environment.NewLine, plan.AddStContent);
        Assert.Empty(plan.Warnings);
    }

    [Fact]
    public void Plan_variable_extent_is_refused_where_the_area_already_has_one_and_drops_the_size_elsewhere()
    {
        // Index already ends in a variable extent, and an area may hold only one.
        Assert.Contains("only one per area", ExtentPlanner.Plan(St(), "Index", null, true, null, null, _ => false).Error);

        // Data is all fixed, so a variable extent is allowed there. The 999 blocks given are
        // dropped: there is no size and no " f " in the line.
        var (plan, _) = ExtentPlanner.Plan(St(), "Data", 999, true, null, null, _ => false);
        Assert.Null(plan!.SizeBlocks);
        Assert.DoesNotContain(" f ", plan.AddStContent);
    }

    [Fact]
    public void Plan_warns_past_two_gigabytes_and_away_from_the_area_and_quotes_paths_with_spaces()
    {
        // The space in the folder name forces the new path to be quoted in the .st line.
        var away = Path.Combine(_dir, "new dir");
        var (plan, _) = ExtentPlanner.Plan(St(), "Data", 600000, false, away, 4096, _ => false);

        // The size warning comes first and the location warning second. If 4096 is the block size
        // in bytes, 600000 blocks make 2,457,600,000 bytes, past 2 GB.
        Assert.Equal(2, plan!.Warnings.Count);
        Assert.Contains("2 GB", plan.Warnings[0]);
        Assert.Contains("not beside", plan.Warnings[1]);
        Assert.Contains($"\"{Path.Combine(away, "inc.d6")}\" f 600000", plan.AddStContent);
    }

    [Fact]
    public void ParseBlockSizes_reads_each_area_from_prostrct_list()
    {
        // Only "Area Name" lines give a size, and the extent line is skipped, so two areas are
        // found. The keys are lowercased ("data"), and the trailing \r on the last line does not
        // spoil the number read.
        var sizes = ExtentPlanner.ParseBlockSizes([
            "Area Name: Control Area, Type 6, Block Size 4096, Extents 1",
            "  Ext # 1, Type VARIABLE, Size 32 KByte, Name: /db/inc.db",
            "Area Name: Data, Type 6, Block Size 8192, Extents 2, Records/Block 64, Cluster Size 8\r",
        ]);
        Assert.Equal(2, sizes.Count);
        Assert.Equal(8192, sizes["data"]);
    }

    [Fact]
    public async Task Planning_an_extension_leaves_the_live_st_as_it_was()
    {
        await using var site = new StandInSite("inc");
        var st = site.DbPath("inc") + ".st";
        // A hand-written comment is appended, so any rewrite of the live .st would show as a
        // difference.
        File.AppendAllText(st, "# kept by hand" + Environment.NewLine);
        var before = File.ReadAllText(st);
        var svc = new StructureService(Microsoft.Extensions.Logging.Abstractions.NullLogger<StructureService>.Instance,
            site.Env, site.Cluster);

        // PlanExtendAsync only plans: the .st must be exactly the same afterwards.
        var (plan, error) = await svc.PlanExtendAsync("inc", "Data", 1024, false, null);

        Assert.True(plan != null, error);
        Assert.Equal(before, File.ReadAllText(st));
    }

    // ── netsh: firewall rules and port exclusion ranges ─────────────────

    [Fact]
    public void ParseRules_keeps_only_the_tools_rules_with_their_port()
    {
        // Three rules appear in this output, but only the two whose names carry the tool's prefix
        // are kept. A LocalPort of "Any" is read as port 0, and the closing "Ok." adds no rule.
        const string output = """

            Rule Name:                            Dalrofen DBA inc 4GL
            ----------------------------------------------------------------------
            Enabled:                              Yes
            Protocol:                             TCP
            LocalPort:                            50901
            Action:                               Allow

            Rule Name:                            Remote Desktop
            ----------------------------------------------------------------------
            LocalPort:                            3389

            Rule Name:                            Dalrofen DBA inc SQL
            ----------------------------------------------------------------------
            LocalPort:                            Any
            Ok.
            """;

        Assert.Equal(
            new List<FirewallRule> { new("Dalrofen DBA inc 4GL", 50901), new("Dalrofen DBA inc SQL", 0) },
            FirewallService.ParseRules(output));
    }

    /// <summary>
    /// A star marks an administered exclusion; unstarred rows are dynamic ranges.
    /// </summary>
    private const string ExcludedRanges = """

        Protocol tcp Port Exclusion Ranges

        Start Port    End Port
        ----------    --------
              5357        5357
             50000       50059
             50901       50901     *

        * - Administered port exclusions.

        """;

    [Theory]
    [InlineData(50030, ReservationKind.ExcludedOther, true)]
    [InlineData(50901, ReservationKind.ReservedForDalrofen, false)]
    [InlineData(50060, ReservationKind.Free, false)]
    public void Ports_are_classified_against_the_excluded_ranges(int port, ReservationKind kind, bool dynamic)
    {
        // Converting to \r\n checks that Windows line endings parse. The header, dashes and
        // footnote yield no ranges, which leaves three.
        var ranges = ParseExcludedRanges(ExcludedRanges.Replace("\n", "\r\n"));

        Assert.Equal(3, ranges.Count);
        Assert.Equal(kind, Classify(port, ranges));
        // 50030 lies inside the unstarred 50000–50059 range, so it is excluded by another owner
        // and dynamically reserved. 50901 is starred, so it is claimed for the tool. 50060 is one
        // past the range end and is free.
        Assert.Equal(dynamic, IsDynamicallyReserved(port, ranges));
    }

    [Fact]
    public void An_administered_claim_wins_over_a_dynamic_range_around_it()
    {
        // A starred 50010 is appended inside the dynamic 50000–50059 range, and Classify takes the
        // administered entry.
        var ranges = ParseExcludedRanges(ExcludedRanges + "     50010       50010     *\n");
        Assert.Equal(ReservationKind.ReservedForDalrofen, Classify(50010, ranges));
    }

    // ── support bundle ─────────────────────────────────────────────────

    [Fact]
    public void Support_bundle_redacts_secrets_and_leaves_credential_files_out()
    {
        // The token's value contains a comma, which checks that redaction covers the whole value
        // ("second-half" included). db_user has no secret and must survive.
        File.WriteAllText(P("appsettings.json"), """{ "db_password": "hunter2", "api_token": "first,second-half", "db_user": "dba" }""");
        File.WriteAllText(P("credentials.dat"), "encrypted");
        // The password here sits in a command line after -P rather than in a key/value pair.
        File.WriteAllText(P("inc.lg"), "started _mprosrv inc -U dba -P s3cret -S 50901\n");

        // The arguments are: the output folder, the host and time that form the reference, a
        // version, a summary containing "password=", JSON, the log files, the config files and a
        // logs folder that does not exist.
        var result = SupportBundleBuilder.Create(P("out"), "HOST", new DateTime(2026, 1, 2, 3, 4, 5), "1.0",
            "summary password=topsecret", "{}", [P("inc.lg")], [P("appsettings.json"), P("credentials.dat")],
            P("no-logs"), null);

        // The reference is the host and the time formatted as yyyyMMdd-HHmmss, joined by hyphens.
        Assert.Equal("HOST-20260102-030405", result.Reference);
        using var zip = ZipFile.OpenRead(result.Path);
        // Every entry is read into a dictionary keyed by its path in the zip, so the secrets can
        // be searched for across all entries.
        var text = zip.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd());
        Assert.DoesNotContain("configuration/credentials.dat", text.Keys);
        // The credentials file is left out of the zip but still listed in Items as not included.
        Assert.False(result.Items.Single(i => i.Name.EndsWith("credentials.dat")).Included);
        foreach (var secret in new[] { "hunter2", "second-half", "s3cret", "topsecret" })
            Assert.DoesNotContain(text.Values, t => t.Contains(secret));
        // The untouched db_user entry shows that redaction works on secret keys, not on the whole
        // file.
        Assert.Contains("\"db_user\": \"dba\"", text["configuration/appsettings.json"]);
        // The log's -P value is replaced by SecretRedactor.Placeholder, not cut out.
        Assert.Contains(SecretRedactor.Placeholder, text["database-logs/inc.lg"]);
    }
}
