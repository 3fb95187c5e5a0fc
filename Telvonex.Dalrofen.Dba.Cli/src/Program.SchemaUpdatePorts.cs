/*
 * Connects a schema update run to the maintenance window store, the offline apply, the live schema
 * reader and the revision stamp, and loads a df file into one running database. The
 * SchemaUpdateRun members share the lease field: OpenWindowAsync sets it and RecordStoppedAsync
 * writes a copy of it, so the window must be opened first. ApplyDfAsync tries the database's 4GL
 * port and then its broker port, and finally retries on the 4GL port with the loader's last
 * argument set to true. Every failure comes back as a false result with a message rather than as
 * an exception.
 */
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Maintenance;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Infrastructure.Schema;
using Telvonex.Dalrofen.Dba.Schema;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli;

internal partial class Program
{
    private sealed partial class SchemaUpdateRun
    {
        /// <summary>
        /// A database counts as behind, and is stamped, whenever its stamp is readable and not
        /// Current: Unstamped, BeforeRevisions or Behind. An Unverifiable one is left alone.
        /// </summary>
        internal bool IsBehind(string d) => revisionOf[d].State is not (RevisionState.Current or RevisionState.Unverifiable);

        /// <summary>
        /// The apply file for a database sits under the migrations directory in a folder named
        /// after it, as migrationsDir/db/apply.df.
        /// </summary>
        internal (string, string) ApplyTarget(string db) =>
            (db, Path.Combine(migrationsDir, db, "apply.df"));

        internal OfflineSchemaApply.Request ToRequest((string, string) t) =>
            new OfflineSchemaApply.Request(t.Item1, t.Item2, version, ComputeChecksum(t.Item2), appliedBy, disconnect);

        /// <summary>
        /// Returns false with a reason, and nothing is stopped, if a stale window cannot be cleared
        /// or another window appears first.
        /// </summary>
        internal async Task<(bool, string)> OpenWindowAsync(IReadOnlyList<string> windowDbs)
        {
            // The reason lists every database, so ["a","b"] gives "schema update a,b"; the
            // services list starts empty and is filled by RecordStoppedAsync.
            lease = new MaintenanceLease(
                Environment.UserDomainName + "\\" + Environment.UserName,
                Environment.ProcessId,
                Environment.MachineName,
                "schema update " + string.Join(",", windowDbs),
                DateTimeOffset.UtcNow,
                DateTimeOffset.UtcNow + MaintenanceWindowStore.DefaultDuration,
                windowDbs.ToList(),
                Array.Empty<string>());

            string? error = null;
            // A stale window is only deleted when one was found earlier.
            if (existing is not null && !MaintenanceWindowStore.TryDeleteStale(out error))
                return (false, "could not clear a stale window: " + error);

            // A false result means the create lost to a window opened since the earlier check.
            if (!await MaintenanceWindowStore.TryCreateAsync(lease, null))
                return (false, "another maintenance window was opened meanwhile — nothing was stopped");

            // Converts the UTC expiry to local time, so the report reads like "open until 14:30".
            return (true, $"open until {lease.ExpiresUtc.ToLocalTime():HH:mm}");
        }

        /// <summary>
        /// Copies the lease opened by OpenWindowAsync and records which services were stopped.
        /// </summary>
        internal Task RecordStoppedAsync(IReadOnlyList<string> stopped) =>
            MaintenanceWindowStore.WriteAsync(lease with { Services = stopped.ToList() }, null);

        internal Task<IReadOnlyList<OfflineSchemaApply.Outcome>> ApplyOfflineAsync(IReadOnlyList<OfflineSchemaApply.Request> reqs) =>
            new OfflineSchemaApply(offlinePorts, WriteApplyProgress).RunAsync(reqs, true);

        internal async Task<SchemaUpdate.Recheck> RecheckAsync(IReadOnlyList<string> checkDbs)
        {
            // Only the databases named in checkDbs are read, passed to the loader as one
            // comma-joined --db value.
            var live = await LoadLiveSchemaAsync(services, env, new[] { "--live", "--db", string.Join(",", checkDbs) });
            // A database that returns no live schema fails the recheck, rather than counting as
            // zero changes.
            var unread = MigrationRefreshScope.MissingSelectedDatabases(checkDbs.ToArray(), live.Keys);
            if (unread.Count > 0)
                return new SchemaUpdate.Recheck(false, null, "could not read " + string.Join(", ", unread));

            // Matches names ignoring case, so "Sales" in checkDbs selects the reference entry
            // "SALES".
            var expected = reference
                .Where(kv => checkDbs.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
            // Counts only the differences that would produce apply statements; with three
            // differences of which one does, remaining is 1.
            var remaining = new SchemaComparer().Compare(expected, live).DiffsByDatabase
                .SelectMany(kv => kv.Value)
                .Count(d => d.GeneratesApply);

            return new SchemaUpdate.Recheck(true, remaining,
                remaining == 0 ? "matches the reference" : $"{remaining} change(s) still missing");
        }

        internal Task<(bool, string)> StampAsync(IReadOnlyList<string> stampDbs) =>
            StampRevisionAsync(env, cluster, revision, stampDbs, user, password);
    }

    /// <summary>Progress of a schema update, one grey line per step.</summary>
    private static void WriteUpdateLog(string message) =>
        AnsiConsole.MarkupLine("[grey]" + Markup.Escape(message) + "[/]");

    /// <summary>Progress of the offline apply inside a schema update, one grey line per step.</summary>
    private static void WriteApplyProgress(string message) =>
        AnsiConsole.MarkupLine("[grey]  " + Markup.Escape(message) + "[/]");

    private static async Task<(bool, string)> ApplyDfAsync(
        DatabaseCluster cluster,
        string dbName,
        DalrofenEnvironment env,
        string dbUser,
        string dbPassword,
        string applyPath)
    {
        try
        {
            var db = cluster.Databases.GetValueOrDefault(dbName);
            if (db is null)
                return (false, "database not in cluster");

            DfLoader.Result? result = null;
            // The 4GL port is always tried first.
            var ports = new List<int> { db.FourGLPort };
            var brokerPort = BrokerPortLocator.FindPort(Path.Combine(env.DbDataPath, dbName));
            // The broker port is added only if one was found and it differs, so no port is tried
            // twice.
            if (brokerPort > 0 && brokerPort != db.FourGLPort)
                ports.Add(brokerPort);

            var sessions = await ConnectedSessions.ListAsync(TargetFor(env, dbName, ports[0], dbUser, dbPassword), CancellationToken.None);
            // A refused login stops the apply before any load, since every later load would use
            // the same credentials.
            if (sessions.LoginRejected)
                return (false, sessions.Detail + " — the database login was refused; fix it with 'dalrofen-dba creds set', then apply again");
            if (sessions.Success && sessions.Others.Count > 0)
                AnsiConsole.MarkupLine("    [yellow]" + sessions.Detail.EscapeMarkup() + " — any of these can block the schema lock[/]");

            DfLoader.Result? lockFailure = null;
            foreach (var port in ports)
            {
                result = await DfLoader.LoadAsync(TargetFor(env, dbName, port, dbUser, dbPassword), applyPath, false, CancellationToken.None);
                // Stops at the first port that succeeds or whose load rejected objects, since
                // another port would not change those objects.
                if (result.Success || result.Rejected.Count > 0)
                    break;
                // Keeps the schema-lock failure so the real cause can still be reported after the
                // retry.
                if (result.BlockingError?.Contains("schema lock", StringComparison.Ordinal) ?? false)
                    lockFailure = result;
            }

            // Retries only when every port failed without rejecting any object.
            if (result is not null && !result.Success && result.Rejected.Count == 0)
            {
                result = await DfLoader.LoadAsync(TargetFor(env, dbName, db.FourGLPort, dbUser, dbPassword), applyPath, true, CancellationToken.None);
                // If the retry also fails with a blocking error, the schema-lock result is kept,
                // so the user sees the lock message instead of the later error.
                if (lockFailure is not null && result.BlockingError is not null && !result.Success)
                    result = lockFailure;
            }

            if (result is null)
                return (false, "load did not run");

            if (result.BlockingError is not null)
            {
                AnsiConsole.MarkupLine("    [red]" + result.BlockingError.EscapeMarkup() + "[/]");
                return (false, result.BlockingError);
            }

            if (result.AlreadyPresent.Count > 0)
                AnsiConsole.MarkupLine($"    [grey]{result.AlreadyPresent.Count} object(s) already present — skipped[/]");

            if (result.Rejected.Count > 0)
            {
                // Prints only the first five rejected entries; the reject file holds the full
                // list.
                AnsiConsole.MarkupLine($"    [red]{result.Rejected.Count} object(s) rejected by load_df — see {result.RejectFilePath.EscapeMarkup()}[/]");
                foreach (var entry in result.Rejected.Take(5))
                    AnsiConsole.MarkupLine("      [grey]" + entry.ToString().EscapeMarkup() + "[/]");
                return (false, $"{result.Rejected.Count} load error(s) — see {Path.GetFileName(result.RejectFilePath ?? "")}");
            }

            if (!result.Success)
            {
                AnsiConsole.MarkupLine("    [red]" + result.Detail.EscapeMarkup() + "[/]");
                return (false, result.Detail);
            }

            // On success the message is empty unless some objects were skipped as already present.
            return (true, result.AlreadyPresent.Count > 0 ? $"{result.AlreadyPresent.Count} already present" : string.Empty);
        }
        catch (Exception ex)
        {
            // Any exception becomes a false result, so one database failing does not throw to the
            // caller.
            AnsiConsole.MarkupLine("    [red]Error: " + ex.Message.EscapeMarkup() + "[/]");
            return (false, "error: " + ex.Message);
        }
    }
}
