using Microsoft.Win32;
using Telvonex.Dalrofen.Dba.Core.Models;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Odbc;

/// <summary>
/// The 32-bit System DSNs <c>&lt;db&gt;SQL</c> that point ODBC clients (Excel, reporting, the
/// gRPC bridge) at each database's SQL broker. They live in the Windows registry's ODBC.INI, so
/// creating and removing them is Windows-only (and needs an elevated shell); testing logs in over
/// each DSN wherever the ODBC driver manager finds it.
/// </summary>
public sealed class OdbcService
{
    /// <summary>The Progress OpenEdge 10.2B SQL driver as it registers itself.</summary>
    private const string DriverName = "Progress OpenEdge 10.2B driver";
    private const string DriverFile = "pgoe1023.dll";

    /// <summary>Under HKLM, 32-bit view (WOW6432Node on 64-bit Windows).</summary>
    private const string OdbcIniKey = @"SOFTWARE\ODBC\ODBC.INI";
    private const string NotSupported = "registry DSNs are Windows-only";

    private readonly DalrofenEnvironment _env;
    private readonly DatabaseCluster _cluster;
    private readonly SqlPrivilegeService _sql;

    public OdbcService(DalrofenEnvironment env, DatabaseCluster cluster, SqlPrivilegeService sql)
    {
        _env = env;
        _cluster = cluster;
        _sql = sql;
    }

    /// <summary>Writes (or overwrites) each database's DSN with its SQL port and the given login.</summary>
    public List<OdbcDsnResult> CreateAllDsns(string user, string password) =>
        ForEachDsn((db, dsn) =>
        {
            if (!OperatingSystem.IsWindows()) return NotSupported;
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using (var key = root.CreateSubKey($@"{OdbcIniKey}\{dsn}"))
            {
                key.SetValue("Driver", Path.Combine(_env.DlcPath, "bin", DriverFile));
                key.SetValue("Description", $"Dalrofen {db.Name} (SQL)");
                key.SetValue("HostName", _cluster.Host);
                key.SetValue("PortNumber", db.SqlPort.ToString());
                key.SetValue("DatabaseName", db.Name);
                key.SetValue("LogonID", user);
                key.SetValue("Password", password);
            }
            using (var sources = root.CreateSubKey($@"{OdbcIniKey}\ODBC Data Sources"))
                sources.SetValue(dsn, DriverName);
            return null;
        });

    /// <summary>Logs in over each database's DSN.</summary>
    public async Task<List<OdbcDsnResult>> TestAllDsnsAsync(string user, string password)
    {
        var results = new List<OdbcDsnResult>();
        foreach (var db in _cluster.StartupOrder())
        {
            var (success, detail) = await _sql.TestLoginAsync(db.Name, user, password);
            results.Add(new OdbcDsnResult(SqlPrivilegeService.DsnFor(db.Name), success, success ? null : detail));
        }
        return results;
    }

    /// <summary>Deletes each database's DSN.</summary>
    public List<OdbcDsnResult> RemoveAllDsns() =>
        ForEachDsn((_, dsn) =>
        {
            if (!OperatingSystem.IsWindows()) return NotSupported;
            using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using (var ini = root.OpenSubKey(OdbcIniKey, writable: true))
            {
                if (ini?.OpenSubKey(dsn) is null) return "no such DSN";
                ini.DeleteSubKeyTree(dsn);
            }
            using (var sources = root.OpenSubKey($@"{OdbcIniKey}\ODBC Data Sources", writable: true))
                sources?.DeleteValue(dsn, throwOnMissingValue: false);
            return null;
        });

    /// <summary>Runs <paramref name="work"/> per database in start order; it returns null or the error.</summary>
    private List<OdbcDsnResult> ForEachDsn(Func<DatabaseInstance, string, string?> work)
    {
        var results = new List<OdbcDsnResult>();
        foreach (var db in _cluster.StartupOrder())
        {
            var dsn = SqlPrivilegeService.DsnFor(db.Name);
            string? error;
            try { error = work(db, dsn); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                error = ex.Message;
            }
            results.Add(new OdbcDsnResult(dsn, error is null, error));
        }
        return results;
    }
}

/// <summary>One DSN's result; <see cref="Error"/> is set when <see cref="Success"/> is false.</summary>
public sealed record OdbcDsnResult(string DsnName, bool Success, string? Error);
