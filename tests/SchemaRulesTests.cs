/*
 * Runs the schema library's rules on in-memory input. The Df text is parsed into table
 * definitions, compared with hand-built live definitions (made by Table and F), handed to the
 * migration generator, and hashed by the reference revision checks. The parser, migration and
 * revision tests all use Df, so editing it shifts expectations in each. Tests that write to disk
 * make their own folder and delete it in a finally block.
 */
using Telvonex.Dalrofen.Dba.Schema;

namespace Telvonex.Dalrofen.Dba.Tests;

/// <summary>Rules of the schema part: .df parsing, comparison, migration output, revision status.</summary>
public class SchemaRulesTests
{
    /// <summary>
    /// One table with two fields and two indexes: CustNum is mandatory and integer, and Name is
    /// character with format x(30) and extent 3.
    /// </summary>
    const string Df = """
        ADD TABLE "Customer"
          AREA "Data Area"
          LABEL "Customers"

        ADD FIELD "CustNum" OF "Customer" AS integer
          FORMAT ">>>>9"
          LABEL "Cust Num"
          MANDATORY

        ADD FIELD "Name" OF "Customer" AS character
          FORMAT "x(30)"
          EXTENT 3

        ADD INDEX "CustNum" ON "Customer"
          AREA "Index Area"
          UNIQUE
          PRIMARY
          INDEX-FIELD "CustNum" ASCENDING

        ADD INDEX "NameNum" ON "Customer"
          AREA "Index Area"
          INDEX-FIELD "Name" ASCENDING
          INDEX-FIELD "CustNum" DESCENDING

        """;

    [Fact]
    public void Parser_reads_tables_fields_and_index_fields()
    {
        // Table label and area come from the LABEL and AREA lines under ADD TABLE, not from any
        // field or index.
        var t = Assert.Single(DfSchemaParser.ParseDfContent(Df));
        Assert.Equal(("Customer", "Customers", "Data Area"), (t.Name, t.Label, t.Area));
        Assert.Equal(["CustNum", "Name"], t.Fields.Select(f => f.Name));
        var name = t.Fields[1];
        // Width is read from the format, so x(30) gives 30; Name has no MANDATORY line, so it
        // stays false.
        Assert.Equal(("character", 30, 3, false), (name.DataType, name.Width, name.Extent, name.Mandatory));
        Assert.True(t.Fields[0].Mandatory);

        // Index fields keep their INDEX-FIELD order whatever their direction, so NameNum lists
        // Name before CustNum.
        var pk = t.Indexes.Single(i => i.Name == "CustNum");
        Assert.True(pk.Primary && pk.Unique);
        Assert.Equal(["CustNum"], pk.Fields);
        var second = t.Indexes.Single(i => i.Name == "NameNum");
        Assert.False(second.Primary || second.Unique);
        Assert.Equal(["Name", "CustNum"], second.Fields);

        // A table with no LABEL or DESCRIPTION of its own takes none of its field's; a hyphenated
        // data type is read whole.
        var ev = Assert.Single(DfSchemaParser.ParseDfContent("""
            ADD TABLE "Event"
              AREA "Data Area"

            ADD FIELD "Stamp" OF "Event" AS datetime-tz
              LABEL "When"
              DESCRIPTION "Moment it happened"
            """));
        // A missing label or description is expected as an empty string, not null.
        Assert.Equal(("", "", "datetime-tz"), (ev.Label, ev.Description, ev.Fields[0].DataType));
    }

    [Fact]
    public void Delta_additions_skip_new_tables_and_destructive_statements_are_found()
    {
        // Df's full Customer table plus statements for Order, a table the text never adds; the
        // DROP FIELD line is indented to show that leading spaces still count as a statement.
        var delta = Df + """
            ADD FIELD "Phone" OF "Order" AS character
              FORMAT "x(20)"

            ADD INDEX "ByPhone" ON "Order"
              INDEX-FIELD "Phone" ASCENDING

              DROP FIELD "Fax" OF "Order"
            RENAME TABLE "Old" TO "New"
            """;
        // Only Order comes back: Customer is added by ADD TABLE in the same text, so its fields
        // and indexes belong to a new table and are skipped.
        var add = Assert.Single(DfSchemaParser.ParseDeltaAdditions(delta));
        Assert.Equal("Order", add.Table);
        Assert.Equal("Phone", Assert.Single(add.Fields).Name);
        Assert.Equal(["Phone"], Assert.Single(add.Indexes).Fields);
        // Destructive statements come back trimmed, quotes intact, in the order they appear.
        Assert.Equal(["DROP FIELD \"Fax\" OF \"Order\"", "RENAME TABLE \"Old\" TO \"New\""],
            DfSchemaParser.FindDestructiveStatements(delta));
    }

    /// <summary>
    /// Fields are copied into a new list, so later changes to the array do not reach the table.
    /// </summary>
    static TableDefinition Table(string name, params FieldDefinition[] fields) => new() { Name = name, Fields = [.. fields] };
    /// <summary>
    /// Width is derived from the format through FormatParser, so a field's Width and Format agree
    /// as they would after parsing.
    /// </summary>
    static FieldDefinition F(string name, string type = "character", string format = "x(10)", int extent = 1, int decimals = 0)
        => new() { Name = name, DataType = type, Format = format, Width = FormatParser.Parse(format).Length, Extent = extent, Decimals = decimals };

    [Fact]
    public void Comparer_sorts_each_difference_into_apply_manual_or_source_update()
    {
        // Each reference field is set up to meet one kind of difference in the live table, and
        // Gone and NewT have no live counterpart.
        var reference = new Dictionary<string, List<TableDefinition>>
        {
            ["db"] = [Table("T", F("Narrow", format: "x(20)"), F("Wide"), F("Arr", extent: 5), F("Typed"),
                                 F("Dec", "decimal", "->>9.99", decimals: 2), F("Gone")), Table("NewT")],
        };
        var live = new Dictionary<string, List<TableDefinition>>
        {
            ["db"] = [Table("T", F("Narrow", format: "x(8)"), F("Wide", format: "x(40)"), F("Arr", extent: 2),
                                 F("Typed", "integer", "x(99)"), F("Dec", "decimal", "->>9.9", decimals: 1), F("Extra")),
                      Table("SchemaVersion")],
        };
        var result = new SchemaComparer().Compare(reference, live);
        // Table-level differences have no ObjectName, so NewT is keyed by its table name; the live
        // SchemaVersion table must produce no entry at all.
        var byObject = result.DiffsByDatabase["db"].ToDictionary(d => d.ObjectName ?? d.TableName, d => d.Category);

        Assert.Equal(new Dictionary<string, DiffCategory>
        {
            ["Narrow"] = DiffCategory.FormatNarrower, ["Wide"] = DiffCategory.WidthLarger,
            ["Arr"] = DiffCategory.ExtentSmaller, ["Typed"] = DiffCategory.TypeMismatch,
            ["Dec"] = DiffCategory.DecimalsFewer, ["Gone"] = DiffCategory.MissingField,
            ["Extra"] = DiffCategory.ExtraField, ["NewT"] = DiffCategory.MissingTable,
        }, byObject);
        // The apply, warning and source-update counts add up to the eight differences listed
        // above.
        Assert.Equal((4, 2, 2), (result.ApplyCount, result.WarningCount, result.SourceUpdateCount));

        // The SQL-catalog view reports only what is required: no extras, widths or extents.
        var sql = new SchemaComparer(SchemaCompareOptions.SqlCatalog).Compare(reference, live);
        // Order sorts by the enum's declared order. The SQL-catalog options keep just these three
        // categories.
        Assert.Equal([DiffCategory.MissingTable, DiffCategory.MissingField, DiffCategory.TypeMismatch],
            sql.DiffsByDatabase["db"].Select(d => d.Category).Order());
    }

    [Fact]
    public async Task Migration_writes_apply_df_only_for_databases_with_something_to_apply()
    {
        // A fresh temporary root, removed with everything the generator wrote under it.
        var root = Directory.CreateTempSubdirectory("mig-").FullName;
        try
        {
            var reference = new Dictionary<string, List<TableDefinition>>
            {
                ["a"] = DfSchemaParser.ParseDfContent(Df),
                ["b"] = [Table("T", F("X"))],
            };
            var live = new Dictionary<string, List<TableDefinition>>
            {
                ["a"] = [Table("Customer", F("CustNum", "integer", ">>>>9"))],
                ["b"] = [Table("T", F("X"))],
            };
            var comparison = new SchemaComparer().Compare(reference, live);
            // Raw .df text keyed by database, then table; the generator is expected to copy it as
            // tables/a_customer.df.
            var raw = new Dictionary<string, Dictionary<string, string>> { ["a"] = new() { ["Customer"] = Df } };

            // The returned folder holds one subfolder per database.
            var dir = await new MigrationGenerator().GenerateAsync(comparison, reference, root, raw);

            var apply = await File.ReadAllTextAsync(Path.Combine(dir, "a", "apply.df"));
            Assert.Contains("ADD FIELD \"Name\" OF \"Customer\" AS character", apply);
            Assert.Contains("ADD INDEX \"NameNum\" ON \"Customer\"", apply);
            // CustNum already exists live, so only the missing field and index reach apply.df.
            Assert.DoesNotContain("ADD FIELD \"CustNum\"", apply);
            Assert.True(File.Exists(Path.Combine(dir, "a", "tables", "a_customer.df")));
            // Database b matches exactly, so it gets no apply.df; this comparison also leaves no
            // warnings.txt.
            Assert.False(File.Exists(Path.Combine(dir, "b", "apply.df")));
            Assert.False(File.Exists(Path.Combine(dir, "warnings.txt")));
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// {v} and {hash} are replaced with the generated version and its real hash. A stamp without an
    /// r number is BeforeRevisions, and a wrong hash or version is Behind yet still reports number
    /// 3.
    /// </summary>
    [Theory]
    [InlineData(null, null, RevisionState.Unstamped, null)]
    [InlineData("v6-multicurrency", null, RevisionState.BeforeRevisions, null)]
    [InlineData("{v} r3", "{hash}", RevisionState.Current, 3)]
    [InlineData("{v} r3", "other", RevisionState.Behind, 3)]
    [InlineData("v5 r3", "{hash}", RevisionState.Behind, 3)]
    public async Task Revision_status_needs_version_and_design_hash(string? stamp, string? checksum, RevisionState state, int? number)
    {
        // A reference version laid out on disk beside the test assembly, as SchemaLoader looks for it.
        var version = "test-rev-" + Guid.NewGuid().ToString("N")[..8];
        // The reference is placed beside the test assembly under a unique name, so parallel runs
        // do not clash.
        var dir = Path.Combine(AppContext.BaseDirectory, "schemas", version);
        Directory.CreateDirectory(Path.Combine(dir, "databases", "db"));
        try
        {
            await File.WriteAllTextAsync(Path.Combine(dir, "manifest.json"), "{}");
            await File.WriteAllTextAsync(Path.Combine(dir, "databases", "db", "customer.df"), Df);
            var rev = await ReferenceRevision.CurrentAsync(version);
            // The folder is named db, yet HashFor is asked for DB and must still find it.
            var hash = rev.HashFor("DB")!;
            // Expected hash: the table file name without extension maps to its text with trailing
            // whitespace cut and one newline added.
            Assert.Equal(ReferenceRevision.Hash(new Dictionary<string, string> { ["customer"] = Df.TrimEnd() + "\n" }), hash);

            var status = rev.StatusOf("db", stamp?.Replace("{v}", version), checksum?.Replace("{hash}", hash));
            Assert.Equal((state, number), (status.State, status.StampedNumber));
            // A database the reference never declared is never current.
            if (state == RevisionState.Current)
                Assert.Equal(RevisionState.Behind, rev.StatusOf("other", stamp!.Replace("{v}", version), hash).State);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task Revision_status_prefers_the_newest_numbered_stamp_row()
    {
        // This version has no folder on disk; StatusOf on stamp rows is still expected to work.
        var rev = await ReferenceRevision.CurrentAsync("test-rev-none");
        var rows = new List<SchemaVersionStamp.Entry>
        {
            new("test-rev-none r2", "2026-01-01T00:00:00", "x", "dba"),
            new("test-rev-none r7", "2026-03-01T00:00:00", "x", "dba"),
            new("legacy", "2026-09-01T00:00:00", "x", "dba"),
        };
        // The legacy row carries the latest date but no r number, so r7 is reported rather than
        // it.
        Assert.Equal(7, rev.StatusOf("db", rows).StampedNumber);
        // Only an unnumbered row gives BeforeRevisions, and no rows give Unstamped, the same as
        // the single-stamp cases above.
        Assert.Equal(RevisionState.BeforeRevisions, rev.StatusOf("db", rows.Skip(2).ToList()).State);
        Assert.Equal(RevisionState.Unstamped, rev.StatusOf("db", []).State);
    }
}
