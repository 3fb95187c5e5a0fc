using System.Data.Odbc;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Odbc;

/// <summary>
/// SQL-side account work over each database's ODBC data source <c>&lt;db&gt;SQL</c>: granting and
/// revoking SQL DBA, and proving an ODBC login. Only a SQL DBA (sysprogress, or an account granted
/// DBA) completes an ODBC login, so the grant runs as an existing DBA.
/// </summary>
public sealed class SqlPrivilegeService
{
    /// <summary>Seconds an ODBC login may take before it counts as failed.</summary>
    private const int LoginTimeoutSeconds = 15;

    /// <summary>The data source name of <paramref name="db"/>'s SQL broker.</summary>
    public static string DsnFor(string db) => db + "SQL";

    /// <summary>Gives <paramref name="account"/> SQL DBA in <paramref name="db"/>, logged in as <paramref name="dbaUser"/>.</summary>
    public Task<(bool Success, string Detail)> GrantDbaAsync(string db, string dbaUser, string dbaPassword, string account) =>
        ExecuteAsync(db, dbaUser, dbaPassword, $"GRANT DBA TO {QuoteIdentifier(account)}", "DBA granted");

    /// <summary>Takes SQL DBA from <paramref name="account"/> in <paramref name="db"/>, logged in as <paramref name="dbaUser"/>.</summary>
    public Task<(bool Success, string Detail)> RevokeDbaAsync(string db, string dbaUser, string dbaPassword, string account) =>
        ExecuteAsync(db, dbaUser, dbaPassword, $"REVOKE DBA FROM {QuoteIdentifier(account)}", "DBA revoked");

    /// <summary>Logs in over <paramref name="db"/>'s DSN as <paramref name="account"/>.</summary>
    public Task<(bool Success, string Detail)> TestLoginAsync(string db, string account, string password) =>
        ExecuteAsync(db, account, password, null, "ODBC login ok");

    /// <summary>
    /// Opens the DSN and runs <paramref name="statement"/> when one is given. The driver is
    /// sync-only, so the work runs on the thread pool.
    /// </summary>
    private static Task<(bool Success, string Detail)> ExecuteAsync(string db, string user, string password, string? statement, string done) =>
        Task.Run(() =>
        {
            try
            {
                using var connection = new OdbcConnection(ConnectionString(db, user, password)) { ConnectionTimeout = LoginTimeoutSeconds };
                connection.Open();
                if (statement is not null)
                {
                    using var command = connection.CreateCommand();
                    command.CommandText = statement;
                    command.ExecuteNonQuery();
                }
                return (true, done);
            }
            catch (Exception ex) when (ex is OdbcException or InvalidOperationException or DllNotFoundException)
            {
                return (false, ex.Message.Trim());
            }
        });

    /// <summary>A DSN connection string; the builder quotes values that hold separators.</summary>
    private static string ConnectionString(string db, string user, string password)
    {
        var builder = new OdbcConnectionStringBuilder { Dsn = DsnFor(db) };
        builder["UID"] = user;
        builder["PWD"] = password;
        return builder.ConnectionString;
    }

    /// <summary>An account name cannot be a parameter, so it goes in as a quoted identifier.</summary>
    private static string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
}
