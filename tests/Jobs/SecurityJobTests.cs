/*
 * Exercises the users, creds and setup odbc commands through a CliSite whose dalrofen and inc
 * brokers the constructor starts. Every test therefore begins with those two running and exd down.
 * Each test instance gets its own random user name. As reruns the program under other credentials
 * by replacing the user and password environment variables that CliSite sets. The ODBC checks also
 * need a SQL broker that accepts the SysPw password.
 */
namespace Telvonex.Dalrofen.Dba.Tests.Jobs;

/// <summary>
/// users, creds and setup odbc (issue 9), run as a user runs them against a stand-in site with the
/// dalrofen and inc brokers up, and the SQL broker stand-in (.ci/run starts it) for the ODBC side.
/// </summary>
[Collection("SiteState")]
public sealed class SecurityJobTests : IDisposable
{
    private const string Dbs = "dalrofen,inc";
    /// <summary>
    /// The value comes from SQLBROKER_DBA_PASSWORD when that is set, and otherwise from the fixed
    /// default. grant-dba, revoke-dba and the ODBC test pass it as the SQL DBA password.
    /// </summary>
    private static readonly string SysPw = Environment.GetEnvironmentVariable("SQLBROKER_DBA_PASSWORD") ?? "sysprogress";
    private readonly CliSite _site = new();
    /// <summary>
    /// The suffix is the first eight hex characters of a new Guid, so a name looks like j followed
    /// by eight characters and differs from test to test.
    /// </summary>
    private readonly string _user = "j" + Guid.NewGuid().ToString("N")[..8];

    public SecurityJobTests()
    {
        Assert.Equal(0, _site.Run("start", "dalrofen", "--execute").Exit);
        Assert.Equal(0, _site.Run("start", "inc", "--execute").Exit);
    }

    public void Dispose() => _site.Dispose();

    /// <summary>
    /// CliSite applies these entries after its own defaults, so they replace the dba login for this
    /// one run only.
    /// </summary>
    private CliResult As(string user, string password, params string[] args) =>
        _site.RunWith(new Dictionary<string, string> { ["DALROFEN_DBA_DBUSER"] = user, ["DALROFEN_DBA_DBPASSWORD"] = password }, args);

    [Fact]
    public void Users_are_added_listed_granted_sql_dba_and_removed()
    {
        var list = _site.Run("users", "list", "--db", Dbs);
        Assert.Equal(0, list.Exit);
        Assert.Matches(@"│ inc\s+│ dba\s", list.Out);

        var add = _site.Run("users", "add", "--user", _user, "--password", "pw-1", "--name", "Job Clerk", "--db", Dbs, "--execute");
        Assert.Equal(0, add.Exit);
        Assert.Contains("created + 4GL login verified", add.Out);
        Assert.Contains(_user, _site.Run("users", "list", "--db", Dbs).Out);
        // A repeat add is expected to say the user is already present; its exit code is not
        // checked.
        Assert.Contains("already present", _site.Run("users", "add", "--user", _user, "--password", "pw-1", "--db", "inc", "--execute").Out);
        Assert.Equal(1, _site.Run("users", "add", "--db", "inc", "--execute").Exit);   // no --user: nothing done

        var grant = _site.Run("users", "grant-dba", "--user", _user, "--password", "pw-1", "--dba-password", SysPw, "--db", Dbs, "--execute");
        Assert.True(grant.Exit == 0, grant.All);
        Assert.Contains("✓ verified", grant.Out);
        Assert.Equal(0, _site.Run("users", "revoke-dba", "--user", _user, "--dba-password", SysPw, "--db", Dbs, "--execute").Exit);
        Assert.NotEqual(0, _site.Run("users", "grant-dba", "--user", _user, "--dba-password", "wrong", "--db", "inc", "--execute").Exit);

        Assert.NotEqual(0, _site.Run("users", "remove", "--user", "dba", "--db", "inc", "--execute").Exit);
        var remove = _site.Run("users", "remove", "--user", _user, "--db", Dbs, "--execute");
        Assert.Equal(0, remove.Exit);
        Assert.DoesNotContain(_user, _site.Run("users", "list", "--db", Dbs).Out);
        Assert.NotEqual(0, _site.Run("users", "list", "--db", "dalrofen,exd").Exit);   // exd is down
    }

    [Fact]
    public void Creds_rotate_changes_the_password_and_set_refuses_to_store_off_windows()
    {
        var status = _site.Run("creds", "status");
        Assert.Equal(0, status.Exit);
        Assert.Contains("DALROFEN_DBA_DBPASSWORD (env var)", status.Out);
        // Off Windows, creds set must refuse to store anything; on Windows this step is skipped.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(1, _site.Run("creds", "set", "--user", "dba", "--password", "wrong").Exit);
        Assert.Matches(@"Sites stored\s+│ none", _site.Run("creds", "status").Out);

        // This add's result is not checked here, but the rotate below needs the user to exist with
        // old-pw.
        _site.Run("users", "add", "--user", _user, "--password", "old-pw", "--db", Dbs, "--execute");
        var rotate = As(_user, "old-pw", "creds", "rotate", "--db", Dbs, "--new-password", "new-pw", "--execute");
        Assert.True(rotate.Exit == 0, rotate.All);
        Assert.Contains("rotated + verified", rotate.Out);
        Assert.Equal(0, As(_user, "new-pw", "users", "list", "--db", Dbs).Exit);
        // After rotation, the old password must no longer log in.
        Assert.Equal(1, As(_user, "old-pw", "users", "list", "--db", "inc").Exit);
    }

    [Fact]
    public void Setup_odbc_tests_each_dsn_and_previews_create()
    {
        var ok = _site.Run("setup", "odbc", "test", "--password", SysPw);
        Assert.True(ok.Exit == 0, ok.All);
        Assert.Contains("✓ dalrofenSQL", ok.Out);

        // The resolved DB password is not sysprogress's: each DSN reports the driver's refusal.
        var refused = _site.Run("setup", "odbc", "test");
        Assert.Contains("✗ dalrofenSQL: ERROR [08001]", refused.Out);

        var preview = _site.Run("setup", "odbc", "create");
        Assert.Equal(0, preview.Exit);
        Assert.Contains("Would create ODBC DSNs", preview.Out);
    }
}
