/*
 * Tests account, credential and ODBC handling against a StandInSite where only some databases have
 * a broker running, so each service's per-database results can be checked for a database that
 * answers and for one that is down. UserAdminService checks logins and adds, lists and removes
 * accounts. Its static DecideOutcome folds the per-database checks into one decision.
 * PasswordRotationService is built on top of it, while SqlPrivilegeService and OdbcService work
 * through ODBC data sources. Each test makes its own user id, so accounts left by earlier runs
 * don't change the outcomes.
 */
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Odbc;
using Telvonex.Dalrofen.Dba.Infrastructure.Security;

namespace Telvonex.Dalrofen.Dba.Tests;

/// <summary>
/// Accounts, credentials and ODBC (issue 9) against the OpenEdge stand-in (stubs/openedge) and the
/// SQL broker stand-in (stubs/sqlbroker, started by .ci/run; its ODBCSYSINI must be in the environment).
/// </summary>
public class SecurityTests
{
    /// <summary>
    /// The administrator login used for every account change, listing and login check that is
    /// expected to succeed.
    /// </summary>
    private const string Admin = "dba", AdminPw = "dba-stand-in";

    /// <summary>
    /// The result is "h" plus the first 8 hex digits of a GUID with no hyphens, for example
    /// "h3f9a0c1e". Each test gets a fresh 9-character id, so AddAsync never finds the account
    /// already present from a previous run.
    /// </summary>
    private static string NewUserId() => "h" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Maps a keyword to one database's check. "ok" is a broker that answered and accepted the
    /// login. "rejected" answered but refused the login as a bad credential. Any other word,
    /// including "down", is a broker that could not be reached.
    /// </summary>
    private static CredentialCheckResult Check(string kind) => kind switch
    {
        "ok" => new("db", true, true, false, null),
        "rejected" => new("db", true, false, true, "rejected login"),
        _ => new("db", false, false, false, "Could not connect"),
    };

    /// <summary>
    /// An empty list is Unverifiable because nothing was checked. "ok,ok" is a Match only because
    /// every database accepted the login. "ok,down" stays Unverifiable because a silent broker
    /// proves nothing. One refusal in "ok,rejected,down" outweighs both the success and the outage,
    /// giving BadCredential.
    /// </summary>
    [Theory]
    [InlineData("", CredentialVerifyDecision.Unverifiable)]
    [InlineData("ok,ok", CredentialVerifyDecision.Match)]
    [InlineData("ok,down", CredentialVerifyDecision.Unverifiable)]
    [InlineData("ok,rejected,down", CredentialVerifyDecision.BadCredential)]
    public void DecideOutcome_needs_every_database_for_a_match_and_one_refusal_for_a_bad_credential(string checks, CredentialVerifyDecision expected)
    {
        // RemoveEmptyEntries turns "" into an empty list. Without it, the empty string would
        // become one entry that Check treats as a down broker.
        var results = checks.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Check).ToList();
        Assert.Equal(expected, UserAdminService.DecideOutcome(results));
    }

    [Fact]
    public async Task Logins_are_told_apart_as_accepted_refused_or_unanswered()
    {
        // Only inc's primary is started, so exd stays down; the next two tests use the same setup.
        await using var site = new StandInSite("inc", "exd");
        Assert.True((await site.Processes.StartPrimaryAsync("inc")).Success);
        var svc = new UserAdminService(site.Env, site.Cluster);

        // The results are read by index, so they must come back in the order the names were
        // passed: 0 is inc and 1 is exd.
        var good = await svc.VerifyLoginsAsync(["inc", "exd"], Admin, AdminPw);
        Assert.True(good[0].Authenticated);
        Assert.False(good[1].BrokerUp);   // exd's broker is down: proves nothing
        Assert.Equal(CredentialVerifyDecision.Unverifiable, UserAdminService.DecideOutcome(good));

        // A wrong password on a broker that answers is the one case that yields a refusal, and so
        // BadCredential.
        var bad = await svc.VerifyLoginsAsync(["inc"], Admin, "wrong");
        Assert.True(bad[0].BrokerUp && bad[0].RejectedAsBadCredential && !bad[0].Authenticated);
        Assert.Equal(CredentialVerifyDecision.BadCredential, UserAdminService.DecideOutcome(bad));
    }

    [Fact]
    public async Task Accounts_are_added_listed_and_removed_per_database()
    {
        await using var site = new StandInSite("inc", "exd");
        Assert.True((await site.Processes.StartPrimaryAsync("inc")).Success);
        var svc = new UserAdminService(site.Env, site.Cluster);
        var user = NewUserId();

        // Adding to both databases applies on inc and checks it with a login there. On exd the add
        // fails with an error message instead of throwing.
        var added = await svc.AddAsync(["inc", "exd"], Admin, AdminPw, user, "pw-1", "Test Person");
        Assert.Equal((UserChangeOutcome.Applied, true), (added[0].Outcome, added[0].Verified));
        Assert.Equal(UserChangeOutcome.Failed, added[1].Outcome);   // exd is down
        Assert.NotNull(added[1].Error);
        // Adding the same id again reports AlreadyPresent rather than Failed, even with no display
        // name given.
        Assert.Equal(UserChangeOutcome.AlreadyPresent, (await svc.AddAsync(["inc"], Admin, AdminPw, user, "pw-1", null))[0].Outcome);

        var listed = (await svc.ListAsync(["inc"], Admin, AdminPw))[0];
        Assert.Null(listed.Error);
        Assert.Contains(listed.Users, u => u.UserId == user && u.Name == "Test Person" && !u.Disabled);
        // A wrong administrator password comes back as an Error on the list result, not as an
        // exception.
        Assert.NotNull((await svc.ListAsync(["inc"], Admin, "wrong"))[0].Error);

        // The account this tool logs in with is never removed, a present one is, an absent one is skipped.
        Assert.Equal(UserChangeOutcome.Failed, (await svc.RemoveAsync(["inc"], user, "pw-1", user))[0].Outcome);
        Assert.Equal(UserChangeOutcome.Applied, (await svc.RemoveAsync(["inc"], Admin, AdminPw, user))[0].Outcome);
        Assert.Equal(UserChangeOutcome.NotPresent, (await svc.RemoveAsync(["inc"], Admin, AdminPw, user))[0].Outcome);
        // A fresh listing confirms the removal itself, not only the reported outcome.
        Assert.DoesNotContain((await svc.ListAsync(["inc"], Admin, AdminPw))[0].Users, u => u.UserId == user);
    }

    [Fact]
    public async Task Rotation_changes_the_password_where_the_broker_answers_and_names_the_failed_step()
    {
        await using var site = new StandInSite("inc", "exd");
        Assert.True((await site.Processes.StartPrimaryAsync("inc")).Success);
        var users = new UserAdminService(site.Env, site.Cluster);
        var user = NewUserId();
        await users.AddAsync(["inc"], Admin, AdminPw, user, "old-pw", null);

        // The user's own old password is the login for the change, and both databases are
        // attempted even though exd is down.
        var results = await new PasswordRotationService(users).RotateAsync(["inc", "exd"], user, "old-pw", "new-pw");

        Assert.True(results[0].Success, results[0].Error);
        // The failure on exd reports ChangeStep as the step where it stopped.
        Assert.Equal((false, PasswordRotationService.ChangeStep), (results[1].Success, results[1].Step));
        Assert.True((await users.VerifyLoginsAsync(["inc"], user, "new-pw"))[0].Authenticated);
        // After rotation the old password is refused as a bad credential, not left unanswered,
        // which shows the change took effect.
        Assert.True((await users.VerifyLoginsAsync(["inc"], user, "old-pw"))[0].RejectedAsBadCredential);
    }

    [Fact]
    public async Task Sql_dba_is_granted_and_revoked_over_the_dsn_and_only_a_dba_logs_in()
    {
        // ODBCSYSINI must be set to find the data sources; the assertion message gives the command
        // that starts the SQL broker and exports it.
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ODBCSYSINI")),
            "start the SQL broker stand-in first: eval \"$(bash stubs/sqlbroker/sqlbroker.sh start)\"");
        // Falls back to a default SQL administrator password when the variable is unset.
        var dbaPw = Environment.GetEnvironmentVariable("SQLBROKER_DBA_PASSWORD") ?? "sysprogress";
        await using var site = new StandInSite("inc");
        Assert.True((await site.Processes.StartPrimaryAsync("inc")).Success);
        var user = NewUserId();
        await new UserAdminService(site.Env, site.Cluster).AddAsync(["inc"], Admin, AdminPw, user, "sql-pw", null);
        var sql = new SqlPrivilegeService();

        // The sequence no login, grant, login, revoke, no login shows that SQL access depends only
        // on the DBA grant.
        Assert.False((await sql.TestLoginAsync("inc", user, "sql-pw")).Success);   // not a DBA yet
        // A grant with a wrong administrator password must fail before the correct grant is tried.
        Assert.False((await sql.GrantDbaAsync("inc", "sysprogress", "wrong", user)).Success);
        var grant = await sql.GrantDbaAsync("inc", "sysprogress", dbaPw, user);
        Assert.True(grant.Success, grant.Detail);
        Assert.True((await sql.TestLoginAsync("inc", user, "sql-pw")).Success);
        Assert.True((await sql.RevokeDbaAsync("inc", "sysprogress", dbaPw, user)).Success);
        Assert.False((await sql.TestLoginAsync("inc", user, "sql-pw")).Success);
    }

    [Fact]
    public async Task Dsns_are_tested_per_database_and_registry_changes_are_refused_off_windows()
    {
        // The cluster is built by hand with no site. "nosuchdb" has no database behind it, so its
        // DSN test must fail while inc's succeeds.
        var cluster = new DatabaseCluster();
        foreach (var db in new[] { "inc", "nosuchdb" })
            cluster.Databases[db] = new DatabaseInstance { Name = db, SqlPort = 60901 };
        var svc = new OdbcService(new DalrofenEnvironment(), cluster, new SqlPrivilegeService());
        var dbaPw = Environment.GetEnvironmentVariable("SQLBROKER_DBA_PASSWORD") ?? "sysprogress";

        var tested = await svc.TestAllDsnsAsync("sysprogress", dbaPw);
        // DSN names are the database name with "SQL" appended, in the order the databases were
        // added.
        Assert.Equal(["incSQL", "nosuchdbSQL"], tested.Select(r => r.DsnName));
        Assert.True(tested[0].Success, tested[0].Error);
        Assert.False(tested[1].Success);

        // Off Windows, each DSN create and remove must report failure in its result instead of
        // throwing.
        if (!OperatingSystem.IsWindows())
            Assert.All(svc.CreateAllDsns("sysprogress", dbaPw).Concat(svc.RemoveAllDsns()), r => Assert.False(r.Success));
    }
}
