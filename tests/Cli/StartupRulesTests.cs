/*
 * Tests three startup rules against their real code: how the interactive menu turns a choice into
 * command words, how the doctor picks and finds its diagnostic programs, and how the telemetry
 * resolver decides whether to export. The menu and doctor tests only call static helpers and keep
 * no state. The resolver tests write the real machine-wide token file. Each test saves that file
 * first and puts it back in Dispose, and the shared "SiteState" collection keeps them from running
 * alongside other classes in that collection.
 */
using Microsoft.Extensions.Configuration;
using Telvonex.Dalrofen.Dba.Cli;
using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Core.Menu;
using Telvonex.Observability;

namespace Telvonex.Dalrofen.Dba.Tests;

/// <summary>
/// The interactive menu's choice-to-command mapping: the words a choice runs and where the database
/// and tables it asks for go.
/// </summary>
public sealed class MenuMappingTests
{
    /// <summary>
    /// The database goes in as a positional word for start and logs, as --db for health and backup,
    /// and not at all for schema status. The value "all" adds nothing, so ("health", null, "all")
    /// gives just "health".
    /// </summary>
    [Theory]
    [InlineData("maintenance", "start", null, "maintenance start")]
    [InlineData("setup", "ports status", null, "setup ports status")]
    [InlineData("start", null, "inc", "start inc")]
    [InlineData("start", null, "all", "start")]
    [InlineData("logs", null, "inc", "logs inc")]
    [InlineData("health", null, "inc", "health --db inc")]
    [InlineData("health", null, "all", "health")]
    [InlineData("backup", "online", "exd", "backup online --db exd")]
    [InlineData("schema", "status", "inc", "schema status")]
    public void A_choice_runs_its_command_words_with_the_database_where_the_command_takes_it(
        string command, string? sub, string? database, string expected)
    {
        var words = InteractiveMenu.CommandWords(new MenuAction("x", "x", command, sub), database);

        Assert.Equal(expected, string.Join(' ', words));
    }

    [Fact]
    public void Schema_apply_gets_the_picked_tables_after_the_database()
    {
        // The picked tables come after the database as one comma-joined --tables value, so two
        // tables become "cuenta,traspaso".
        var words = InteractiveMenu.CommandWords(new MenuAction("schema-apply", "x", "schema", "apply"), "inc", ["cuenta", "traspaso"]);

        Assert.Equal(["schema", "apply", "inc", "--tables", "cuenta,traspaso"], words);
    }

    [Theory]
    [InlineData("backup", true)]
    [InlineData("setup", true)]
    [InlineData("setup-wizard", false)]
    [InlineData("start", false)]
    public void Only_area_options_open_a_choice_list(string actionId, bool opensList)
    {
        // A non-null choice list means the option opens a further list instead of running a
        // command.
        Assert.Equal(opensList, InteractiveMenu.ChoicesFor(actionId) is not null);
    }
}

/// <summary>The doctor's diagnostic selection: default, named, and parameter rules.</summary>
public sealed class DoctorSelectionTests
{
    /// <summary>
    /// The third argument marks a diagnostic that needs a parameter; of these three, only Account
    /// does.
    /// </summary>
    private static readonly DoctorCommand.Diagnostic Vat = new("vat-rates", "/d/vat-rates.p", false);
    private static readonly DoctorCommand.Diagnostic Income = new("income-codes", "/d/income-codes.p", false);
    private static readonly DoctorCommand.Diagnostic Account = new("account", "/d/account.p", true);

    /// <summary>
    /// With no name, every diagnostic that needs no parameter is selected. A name is matched
    /// without regard to case, so "ACCOUNT" finds account. --param needs exactly one named
    /// diagnostic, and an unknown name is refused.
    /// </summary>
    [Theory]
    [InlineData(null, null, "income-codes,vat-rates")]
    [InlineData("ACCOUNT", "1234", "account")]
    [InlineData("vat-rates", null, "vat-rates")]
    [InlineData("account", null, "needs a parameter")]
    [InlineData(null, "1234", "--param goes with one named diagnostic")]
    [InlineData("ledger", null, "No diagnostic 'ledger'")]
    public void Selects_the_named_diagnostic_or_all_that_need_no_parameter(string? name, string? param, string expected)
    {
        var (run, error) = DoctorCommand.Select([Income, Account, Vat], name, param);

        // Sorting the names makes the check independent of the order Select returns them in.
        if (error is null) Assert.Equal(expected, string.Join(',', run.Select(d => d.Name).Order()));
        else Assert.Contains(expected, error);
    }

    [Fact]
    public void A_site_whose_diagnostics_all_need_a_parameter_runs_none_by_default()
    {
        var (run, error) = DoctorCommand.Select([Account], null, null);

        // The error names the diagnostics that were skipped for lack of a parameter.
        Assert.Empty(run);
        Assert.Contains("account", error);
    }

    [Fact]
    public void Find_names_each_program_and_marks_those_that_read_the_session_parameter()
    {
        var dir = Directory.CreateTempSubdirectory("d-doctor-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(dir, "vat-rates.p"), "FOR EACH Parameter NO-LOCK: END.");
            // Only this program reads SESSION:PARAMETER, so only account is marked; notes.txt is
            // not a .p file and is not listed.
            File.WriteAllText(Path.Combine(dir, "account.p"), "DEFINE VARIABLE c AS CHARACTER. c = SESSION:PARAMETER.");
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "not a program");

            var found = DoctorCommand.Find(dir);

            // The expected order is by name, not the order the files were written.
            Assert.Equal([("account", true), ("vat-rates", false)], found.Select(d => (d.Name, d.NeedsParameter)));
            // A directory that does not exist gives an empty list rather than an exception.
            Assert.Empty(DoctorCommand.Find(Path.Combine(dir, "missing")));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}

/// <summary>
/// The telemetry resolver's decision: export only when enabled, with the machine's token and an
/// endpoint; otherwise the status says why. The machine file lives under the machine-wide root.
/// </summary>
[Collection("SiteState")]
public sealed class TelemetryResolverTests : IDisposable
{
    /// <summary>
    /// DefaultPath lies under the common application data folder, so these tests touch the
    /// machine's real token file.
    /// </summary>
    private static readonly string MachineFile = MachineObservabilitySettings.DefaultPath;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test captures the file as it was before
    /// that test ran.
    /// </summary>
    private readonly string? _saved = File.Exists(MachineFile) ? File.ReadAllText(MachineFile) : null;

    public void Dispose()
    {
        if (_saved is not null)
        {
            File.WriteAllText(MachineFile, _saved);
            return;
        }
        // There was no file before the test, so the written one is removed, and its folder too if
        // nothing else is left in it.
        File.Delete(MachineFile);
        var dir = Path.GetDirectoryName(MachineFile)!;
        if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
    }

    /// <summary>
    /// Trace of the first row: the file holds only clientId, so Token resolves to null and the
    /// status names the missing client token. "collector:4318" fails the http(s) scheme check.
    /// </summary>
    [Theory]
    [InlineData(null, null, "http://127.0.0.1:4318", false, "no client token")]
    [InlineData("t0k", null, "http://127.0.0.1:4318", true, "exporting to http://127.0.0.1:4318")]
    [InlineData("t0k", "false", "http://127.0.0.1:4318", false, "Enabled is false")]
    [InlineData("t0k", null, null, false, "no endpoint")]
    [InlineData("t0k", null, "collector:4318", false, "not an http(s) address")]
    public void Exports_only_when_enabled_with_a_token_and_an_endpoint(
        string? token, string? enabled, string? endpoint, bool exporting, string status)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(MachineFile)!);
        File.WriteAllText(MachineFile, token is null ? "{\"clientId\":\"c1\"}" : $"{{\"clientId\":\"c1\",\"token\":\"{token}\"}}");
        var settings = new Dictionary<string, string?>
        {
            ["TelvonexObservability:Enabled"] = enabled,
            ["TelvonexObservability:Endpoint"] = endpoint,
        };
        // Null entries are dropped so that a missing key falls back to the resolver's defaults,
        // with Enabled reading as true.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings.Where(s => s.Value is not null)).Build();

        // The configure callback only adds a meter; the export decision does not depend on it.
        var options = TelvonexObservabilityResolver.Resolve(configuration, "dalrofen-dba", "dalrofen-dba", "Production", o => o.Meters.Add("m"));

        Assert.Equal(exporting, options.Exporting);
        Assert.Contains(status, options.ExportStatus);
        // The settings carry no ClientId, so in every row it comes from the machine file.
        Assert.Equal("c1", options.ClientId);
    }

    [Fact]
    public void The_settings_endpoint_wins_over_the_machine_files()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(MachineFile)!);
        File.WriteAllText(MachineFile, "{\"token\":\"t\",\"endpoint\":\"http://127.0.0.1:1\"}");
        var fromFile = TelvonexObservabilityResolver.Resolve(new ConfigurationBuilder().Build(), "p", "s", "Production", null);
        var configured = TelvonexObservabilityResolver.Resolve(new ConfigurationBuilder()
            .AddInMemoryCollection([new("TelvonexObservability:Endpoint", "http://127.0.0.1:2")]).Build(), "p", "s", "Production", null);

        // With no Endpoint setting, the file's endpoint is used and export goes ahead.
        Assert.Equal(("http://127.0.0.1:1", true), (fromFile.Endpoint, fromFile.Exporting));
        Assert.Equal("http://127.0.0.1:2", configured.Endpoint);
    }
}
