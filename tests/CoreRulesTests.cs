using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Workflows;

namespace Telvonex.Dalrofen.Dba.Tests;

/// <summary>Rules of the core part that gate or steer commands: host confirmation, backup gate, help, next steps.</summary>
public class CoreRulesTests
{
    [Theory]
    [InlineData(true, "", HostConfirmationVerdict.NotRequired, true)]
    [InlineData(false, " ", HostConfirmationVerdict.Missing, false)]
    [InlineData(false, "db01.corp.local", HostConfirmationVerdict.Confirmed, true)]
    [InlineData(false, "DB02", HostConfirmationVerdict.WrongHost, false)]
    public void Host_confirmation_lets_interactive_and_matching_runs_proceed(bool interactive, string named, HostConfirmationVerdict verdict, bool mayProceed)
    {
        var result = HostConfirmationPolicy.Evaluate(interactive, named, "db01");
        Assert.Equal((verdict, mayProceed), (result.Verdict, result.MayProceed));
    }

    [Theory]
    [InlineData("status", null, "5", BackupVerdict.NotGated)]
    [InlineData("schema", "compare", "", BackupVerdict.NotGated)]
    [InlineData("restore", null, "", BackupVerdict.Satisfied)]
    [InlineData("restore", "inc", "24,1", BackupVerdict.Satisfied)]
    [InlineData("RESTORE", null, "24.01", BackupVerdict.Missing)]
    [InlineData("schema", "apply", "1,none", BackupVerdict.Missing)]
    public void Backup_gate_needs_a_fresh_backup_of_every_database(string command, string? sub, string ages, BackupVerdict verdict)
    {
        var standing = ages.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select((a, i) => new BackupStanding("db" + i, a == "none" ? null : double.Parse(a, System.Globalization.CultureInfo.InvariantCulture)))
            .ToList();
        var decision = BackupPrecondition.Decide(command, sub, standing);
        Assert.Equal(verdict, decision.Verdict);
        Assert.Equal(verdict == BackupVerdict.NotGated, decision.Gated is null);
    }

    [Fact]
    public void Backup_decision_names_never_backed_up_and_stale_databases()
    {
        var d = BackupPrecondition.Decide("restore", null,
            [new("inc", null), new("exd", 30), new("rec", 2)]);
        Assert.Equal(["inc"], d.NeverBackedUp);
        Assert.Equal(["exd"], d.Stale);
        Assert.Equal(30.0, d.WorstAgeHours);
    }

    [Fact]
    public void A_backup_belongs_to_the_longest_database_name_it_starts_with()
    {
        var when = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        var per = DashboardRollups.BackupsPerDb(
            [("sales_hist_20260101_020000.bkp", 1L, when), ("sales_hist.bkp", 1L, when), ("sales_old.bkp", 1L, when)],
            ["sales", "sales_hist"]);
        Assert.Equal(["sales_old.bkp"], per["sales"].Select(f => f.FileName));
        Assert.Equal(2, per["sales_hist"].Count);
    }

    [Theory]
    [InlineData("help backup run", "backup run")]
    [InlineData("schema -h --live compare", "schema compare")]
    [InlineData("backup", null)]
    [InlineData("backup help", null)]
    [InlineData("", null)]
    public void Help_is_a_leading_word_or_a_flag_anywhere(string argv, string? path)
    {
        var request = HelpRequest.Detect(argv.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal(path, request is null ? null : string.Join(' ', request.Path));
    }

    [Theory]
    [InlineData("start", 0, "start --execute|status|health")]
    [InlineData("start --execute", 0, "status|health")]
    [InlineData("start --execute", 1, "")]
    [InlineData("status", 3, "health|logs")]
    [InlineData("maintenance end --execute", 1, "maintenance status")]
    [InlineData("schema compare v5 --live", 0, "schema update --version v5|schema migrate v5 --live")]
    [InlineData("schema migrate --source v5 --execute", 0, "schema apply all --version v5")]
    [InlineData("--help", 0, "")]
    public void Next_steps_follow_the_most_specific_rule(string ran, int exitCode, string expected)
    {
        var steps = WorkflowMap.SuggestNext(ran.Split(' '), exitCode);
        Assert.Equal(expected, string.Join('|', steps.Select(s => string.Join(' ', s.Args))));
    }
}
