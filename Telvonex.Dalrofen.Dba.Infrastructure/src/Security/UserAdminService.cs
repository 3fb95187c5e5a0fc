using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Schema;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Security;

/// <summary>
/// Administers the 4GL accounts (the <c>_User</c> table) of a site's databases. Users live per
/// database, so every call runs one <c>_progres</c> session per database, logged in with the given
/// credential, and reports each database on its own.
/// </summary>
public sealed class UserAdminService
{
    // Values reach the programs through -param, fields split by CHR(1), so no value is ever part
    // of the program text.
    private const char Sep = '\u0001';

    // One row per account: USER|userid|Y or N (disabled)|full name. The name goes last because
    // it is the one field that may hold the separator.
    private const string ListScript =
        "FOR EACH _User NO-LOCK:\n" +
        "  PUT UNFORMATTED \"USER|\" _User._Userid \"|\" STRING(_User._Disabled, \"Y/N\") \"|\" _User._User-Name SKIP.\n" +
        "END.\n" +
        "QUIT.\n";

    private const string AddScript =
        "DEFINE VARIABLE cUserid AS CHARACTER NO-UNDO.\n" +
        "DEFINE VARIABLE cPassword AS CHARACTER NO-UNDO.\n" +
        "DEFINE VARIABLE cName AS CHARACTER NO-UNDO.\n" +
        "ASSIGN cUserid = ENTRY(1, SESSION:PARAMETER, CHR(1))\n" +
        "       cPassword = ENTRY(2, SESSION:PARAMETER, CHR(1))\n" +
        "       cName = ENTRY(3, SESSION:PARAMETER, CHR(1)).\n" +
        "IF CAN-FIND(_User WHERE _User._Userid = cUserid) THEN\n" +
        "  PUT UNFORMATTED \"USER-EXISTS|\" cUserid SKIP.\n" +
        "ELSE DO TRANSACTION:\n" +
        "  CREATE _User.\n" +
        "  ASSIGN _User._Userid = cUserid\n" +
        "         _User._Password = ENCODE(cPassword)\n" +
        "         _User._User-Name = cName.\n" +
        "  PUT UNFORMATTED \"USER-ADDED|\" cUserid SKIP.\n" +
        "END.\n" +
        "QUIT.\n";

    // The last account is kept: deleting it would switch the database's security off.
    private const string RemoveScript =
        "DEFINE VARIABLE cUserid AS CHARACTER NO-UNDO.\n" +
        "DEFINE BUFFER bOther FOR _User.\n" +
        "cUserid = SESSION:PARAMETER.\n" +
        "DO TRANSACTION:\n" +
        "  FIND _User EXCLUSIVE-LOCK WHERE _User._Userid = cUserid NO-ERROR.\n" +
        "  IF NOT AVAILABLE _User THEN\n" +
        "    PUT UNFORMATTED \"USER-MISSING|\" cUserid SKIP.\n" +
        "  ELSE IF NOT CAN-FIND(FIRST bOther WHERE bOther._Userid <> cUserid) THEN\n" +
        "    PUT UNFORMATTED \"USER-LAST|\" cUserid SKIP.\n" +
        "  ELSE DO:\n" +
        "    DELETE _User.\n" +
        "    PUT UNFORMATTED \"USER-REMOVED|\" cUserid SKIP.\n" +
        "  END.\n" +
        "END.\n" +
        "QUIT.\n";

    private const string ChangePasswordScript =
        "DEFINE VARIABLE cUserid AS CHARACTER NO-UNDO.\n" +
        "DEFINE VARIABLE cPassword AS CHARACTER NO-UNDO.\n" +
        "ASSIGN cUserid = ENTRY(1, SESSION:PARAMETER, CHR(1))\n" +
        "       cPassword = ENTRY(2, SESSION:PARAMETER, CHR(1)).\n" +
        "DO TRANSACTION:\n" +
        "  FIND _User EXCLUSIVE-LOCK WHERE _User._Userid = cUserid NO-ERROR.\n" +
        "  IF NOT AVAILABLE _User THEN\n" +
        "    PUT UNFORMATTED \"USER-MISSING|\" cUserid SKIP.\n" +
        "  ELSE DO:\n" +
        "    ASSIGN _User._Password = ENCODE(cPassword).\n" +
        "    PUT UNFORMATTED \"PASSWORD-CHANGED|\" cUserid SKIP.\n" +
        "  END.\n" +
        "END.\n" +
        "QUIT.\n";

    private readonly DalrofenEnvironment _env;
    private readonly DatabaseCluster _cluster;

    public UserAdminService(DalrofenEnvironment env, DatabaseCluster cluster)
    {
        _env = env;
        _cluster = cluster;
    }

    /// <summary>The accounts of each database, read as <paramref name="user"/>.</summary>
    public async Task<List<DbUserListing>> ListAsync(string[] dbs, string user, string password)
    {
        var results = new List<DbUserListing>();
        foreach (var db in dbs)
        {
            var (outcome, error) = await RunAsync(db, user, password, ListScript, null);
            if (error is not null)
            {
                results.Add(new DbUserListing(db, [], error));
                continue;
            }
            var users = new List<DbUserAccount>();
            foreach (var line in outcome!.Output.Split('\n').Select(l => l.TrimEnd('\r')))
            {
                if (!line.StartsWith("USER|", StringComparison.Ordinal)) continue;
                var f = line.Split('|', 4);
                if (f.Length < 4) continue;
                users.Add(new DbUserAccount(f[1].Trim(), f[3].Trim(), f[2].Trim() == "Y"));
            }
            results.Add(new DbUserListing(db, users, null));
        }
        return results;
    }

    /// <summary>
    /// Creates <paramref name="newUser"/> in each database (as the admin account), then proves a
    /// 4GL login as it. An existing account is left as it is.
    /// </summary>
    public async Task<List<DbUserChange>> AddAsync(string[] dbs, string adminUser, string adminPassword,
        string newUser, string newPassword, string? fullName)
    {
        var results = new List<DbUserChange>();
        var param = string.Join(Sep, newUser, newPassword, fullName ?? "");
        foreach (var db in dbs)
        {
            var (outcome, error) = await RunAsync(db, adminUser, adminPassword, AddScript, param);
            if (error is not null)
                results.Add(new DbUserChange(db, UserChangeOutcome.Failed, false, error));
            else if (HasMarker(outcome!, "USER-EXISTS|"))
                results.Add(new DbUserChange(db, UserChangeOutcome.AlreadyPresent, false, null));
            else if (!HasMarker(outcome!, "USER-ADDED|"))
                results.Add(new DbUserChange(db, UserChangeOutcome.Failed, false, Unexpected(outcome!)));
            else
            {
                var login = await VerifyLoginAsync(db, newUser, newPassword);
                results.Add(new DbUserChange(db, UserChangeOutcome.Applied, login.Authenticated, login.Error));
            }
        }
        return results;
    }

    /// <summary>
    /// Deletes <paramref name="target"/> from each database. The account this tool logs in with
    /// and a database's last account are refused.
    /// </summary>
    public async Task<List<DbUserChange>> RemoveAsync(string[] dbs, string adminUser, string adminPassword, string target)
    {
        var results = new List<DbUserChange>();
        foreach (var db in dbs)
        {
            if (target.Equals(adminUser, StringComparison.OrdinalIgnoreCase))
            {
                results.Add(new DbUserChange(db, UserChangeOutcome.Failed, false,
                    $"'{target}' is the account this tool logs in with — remove it as another account"));
                continue;
            }
            var (outcome, error) = await RunAsync(db, adminUser, adminPassword, RemoveScript, target);
            results.Add(error is not null ? new DbUserChange(db, UserChangeOutcome.Failed, false, error)
                : HasMarker(outcome!, "USER-MISSING|") ? new DbUserChange(db, UserChangeOutcome.NotPresent, false, null)
                : HasMarker(outcome!, "USER-LAST|") ? new DbUserChange(db, UserChangeOutcome.Failed, false,
                    $"'{target}' is the last account — removing it would switch security off")
                : HasMarker(outcome!, "USER-REMOVED|") ? new DbUserChange(db, UserChangeOutcome.Applied, false, null)
                : new DbUserChange(db, UserChangeOutcome.Failed, false, Unexpected(outcome!)));
        }
        return results;
    }

    /// <summary>Tries a 4GL login on each database; see <see cref="DecideOutcome"/> for the verdict.</summary>
    public async Task<List<CredentialCheckResult>> VerifyLoginsAsync(IEnumerable<string> dbs, string user, string password)
    {
        var results = new List<CredentialCheckResult>();
        foreach (var db in dbs)
            results.Add(await VerifyLoginAsync(db, user, password));
        return results;
    }

    /// <summary>
    /// Match only when every database took the login; any refused login makes the credential bad;
    /// otherwise (unreachable brokers, or no databases at all) it cannot be verified.
    /// </summary>
    public static CredentialVerifyDecision DecideOutcome(IReadOnlyCollection<CredentialCheckResult> checks)
    {
        if (checks.Count == 0) return CredentialVerifyDecision.Unverifiable;
        if (checks.Any(c => c.RejectedAsBadCredential)) return CredentialVerifyDecision.BadCredential;
        return checks.All(c => c.Authenticated) ? CredentialVerifyDecision.Match : CredentialVerifyDecision.Unverifiable;
    }

    /// <summary>
    /// One login through the <c>_Connect</c> listing session, which tells a refused login from a
    /// broker that did not answer.
    /// </summary>
    internal async Task<CredentialCheckResult> VerifyLoginAsync(string db, string user, string password)
    {
        try
        {
            var result = await ConnectedSessions.ListAsync(TargetFor(db, user, password));
            if (result.Success) return new CredentialCheckResult(db, true, true, false, null);
            return result.LoginRejected
                ? new CredentialCheckResult(db, true, false, true, result.Detail)
                : new CredentialCheckResult(db, false, false, false, result.Detail);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new CredentialCheckResult(db, false, false, false, ex.Message);
        }
    }

    /// <summary>
    /// Sets <paramref name="user"/>'s password in <paramref name="db"/>, logged in as that user with
    /// its current password. Null on success, else why not.
    /// </summary>
    internal async Task<string?> ChangePasswordAsync(string db, string user, string oldPassword, string newPassword)
    {
        var (outcome, error) = await RunAsync(db, user, oldPassword, ChangePasswordScript, string.Join(Sep, user, newPassword));
        if (error is not null) return error;
        if (HasMarker(outcome!, "USER-MISSING|")) return $"no _User record '{user}' (the database runs without it)";
        return HasMarker(outcome!, "PASSWORD-CHANGED|") ? null : Unexpected(outcome!);
    }

    /// <summary>The 4GL connection to <paramref name="db"/> as <paramref name="user"/>.</summary>
    private OpenEdgeTarget TargetFor(string db, string user, string password)
    {
        var instance = _cluster.Databases.GetValueOrDefault(db)
            ?? throw new InvalidOperationException($"'{db}' is not a database of this cluster");
        return ClientHost.TargetFor(_env, _cluster, instance, user, password);
    }

    /// <summary>Runs a program; the error is set when it could not start, connect or finish.</summary>
    private async Task<(ProgresSession.Outcome? Outcome, string? Error)> RunAsync(
        string db, string user, string password, string script, string? param)
    {
        try
        {
            var outcome = await ProgresSession.RunAsync(TargetFor(db, user, password), script, param);
            if (outcome.BlockingError is { } blocking) return (outcome, blocking);
            return outcome.ExitCode == 0 ? (outcome, null) : (outcome, Unexpected(outcome));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (null, ex.Message);
        }
    }

    private static bool HasMarker(ProgresSession.Outcome outcome, string marker) =>
        outcome.Output.Split('\n').Any(l => l.TrimStart().StartsWith(marker, StringComparison.Ordinal));

    private static string Unexpected(ProgresSession.Outcome outcome) =>
        $"_progres exit {outcome.ExitCode}: {outcome.LastOutputLine ?? "no output"}";
}

/// <summary>The accounts of one database; <see cref="Error"/> is set when they could not be read.</summary>
public sealed record DbUserListing(string DbName, IReadOnlyList<DbUserAccount> Users, string? Error);

/// <summary>One <c>_User</c> record.</summary>
public sealed record DbUserAccount(string UserId, string Name, bool Disabled);

/// <summary>
/// What an add / remove did in one database. <see cref="Verified"/> (add only) is a 4GL login as
/// the new account.
/// </summary>
public sealed record DbUserChange(string DbName, UserChangeOutcome Outcome, bool Verified, string? Error);
