using Telvonex.Dalrofen.Dba.Schema;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Schema;

/// <summary>The offline schema sequence, instance by instance: stop → load single-user → stamp → restart.</summary>
public sealed class OfflineSchemaApply
{
    private readonly Ports _ports;
    private readonly Action<string>?                 _progress;

    public OfflineSchemaApply(Ports ports, Action<string>? progress = null)
    {
        _ports    = ports;
        _progress = progress;
    }

    public async Task<IReadOnlyList<Outcome>> RunAsync(IReadOnlyList<Request> requests, bool skipBackup = false)
    {
        var outcomes = new List<Outcome>();
        // Every instance gets a log from the first line, so the disconnect or the
        // login failure that ends it is written instead of printed into a void.
        var loggers  = requests.ToDictionary(
            r => r.Db, _ => new List<Step>(), StringComparer.OrdinalIgnoreCase);

        // PHASE 1 — check every instance for connected sessions BEFORE anything
        // is stopped. A database that turns out to be busy is excluded here, so
        // it is never stopped.
        var prepared = new List<Request>();
        foreach (Request request in requests)
        {
            ConnectedSessions.Result sessions;
            try { sessions = await _ports.ListSessions(request.Db); }
            catch (Exception ex) { sessions = new ConnectedSessions.Result(false, [], ex.Message, ""); }

            if (!sessions.Success)
            {
                // A login failure is not a busy database to disconnect — it is the
                // credential this host uses being wrong. Say that, and stop here
                // rather than letting every later verb fail the same way.
                if (sessions.LoginRejected)
                {
                    // A login rejection leaves this database out of the backup and the offline
                    // chain. BrokersUp is reported true because nothing was stopped.
                    loggers[request.Db].Add(new Step("Sessions", Ok: false,
                        sessions.Detail + " — the broker refused the database login: the DB credential " +
                        "this host uses is wrong, not the broker. Fix it with 'dalrofen-dba creds set' " +
                        "(creds status shows the account), then run this again"));
                    outcomes.Add(new Outcome(request.Db, Applied: false, BrokersUp: true, loggers[request.Db]));
                    continue;
                }

                loggers[request.Db].Add(new Step("Sessions", Ok: true,
                    $"could not list sessions ({sessions.Detail}) — proceeding; the stop will report whether a broker was running"));
                // When sessions cannot be listed, the database still goes ahead. A failure here is
                // not proof it is busy, so only a login rejection excludes it.
                prepared.Add(request);
                continue;
            }

            var inTransaction = sessions.Others.Where(s => s.InTransaction).ToList();
            // Sessions that are connected but not in a transaction never block the run. The stop
            // disconnects them, and only mid-transaction work needs --disconnect.
            if (inTransaction.Count > 0 && !request.DisconnectActive)
            {
                loggers[request.Db].Add(new Step("Sessions", Ok: false,
                    $"{inTransaction.Count} session(s) in a transaction would lose their work: " +
                    $"{string.Join("; ", inTransaction.Take(5).Select(s => s.ToString()))}. " +
                    $"Wait for them, or add --disconnect to roll them back"));
                outcomes.Add(new Outcome(request.Db, Applied: false, BrokersUp: true, loggers[request.Db]));
                continue;
            }

            var sessionsNote = sessions.Others.Count == 0
                ? "no other sessions"
                : $"{sessions.Others.Count} session(s) will be disconnected by the stop" +
                  (inTransaction.Count > 0
                      ? $" ({inTransaction.Count} in a transaction — rolled back)"
                      : " — a database with mid-transaction sessions is skipped unless --disconnect rolls their work back");
            loggers[request.Db].Add(new Step("Sessions", Ok: true, sessionsNote));
            prepared.Add(request);
        }

        // When every database was excluded, nothing is backed up or stopped. The outcomes are
        // returned here in the order they were checked, not passed through Order.
        if (prepared.Count == 0)
            return outcomes;

        // PHASE 2 — back up all of them BEFORE the first broker is stopped.
        if (skipBackup)
        {
            foreach (var request in prepared)
                loggers[request.Db].Add(new Step("Backup", Ok: true, "skipped (--skip-backup)"));
        }
        else
        {
            _progress?.Invoke($"Backing up {string.Join(", ", prepared.Select(p => p.Db))} before stopping anything…");
            BackupOutcome backup;
            // All prepared databases go in one backup call, so a single failure anywhere means
            // none of them is stopped.
            try   { backup = await _ports.Backup(prepared.Select(p => p.Db).ToList()); }
            catch (Exception ex) { backup = new BackupOutcome(false, ex.Message); }
            foreach (var request in prepared)
                // A database that could not be backed up is named among the WHOLE
                // batch's failures, so each is given only its own — not its
                // neighbour's, which would look like its own problem.
                loggers[request.Db].Add(new Step("Backup", Ok: backup.Ok,
                    backup.Ok
                        ? backup.Detail
                        : backup.Failures?.GetValueOrDefault(request.Db) ?? backup.Detail));

            // A failed backup ends the whole run before any stop. Every prepared database reports
            // BrokersUp true, since its brokers were never touched.
            if (!backup.Ok)
            {
                foreach (var request in prepared)
                    outcomes.Add(new Outcome(request.Db, Applied: false, BrokersUp: true, loggers[request.Db]));
                return Order(outcomes, requests);
            }
        }

        // PHASE 3 — the offline chain, one instance at a time.
        foreach (var request in prepared)
        {
            var steps = loggers[request.Db];
            // These flags default to the state of an untouched instance. Each phase below changes
            // only the flags it has actually established.
            bool applied = false, isLoaded = false, brokersUp = true, leftDown = false;

            // PROBE — whether the brokers are running decides whether they are
            // restarted afterwards: a database that was down is left down.
            bool running;
            try   { running = await _ports.IsRunning(request.Db); }
            catch (Exception ex)
                  {
                      // An unknown state counts as running. The worst case is then an unneeded
                      // stop and restart, rather than leaving a database down that was up.
                      running = true;
                      steps.Add(new Step("Probe", Ok: true,
                          $"could not determine whether the brokers were running ({ex.Message}) — assuming they were"));
                  }

            // STOP
            if (running)
            {
                _progress?.Invoke($"{request.Db}: stopping brokers…");
                (bool ok, string detail) stop;
                try   { stop = await _ports.Stop(request.Db); }
                catch (Exception ex) { stop = (false, ex.Message); }
                steps.Add(new Step("Stop", stop.ok, stop.detail));
                if (!stop.ok)
                {
                    // Bring any broker this stop took down back BEFORE walking away.
                    brokersUp = await StartAndRecord(request.Db, steps, restore: true);
                    outcomes.Add(new Outcome(request.Db, Applied: false, BrokersUp: brokersUp, steps));
                    continue;
                }
            }
            else
            {
                steps.Add(new Step("Stop", Ok: true, "brokers were not running — left as found"));
            }

            // LOAD + STAMP
            try
            {
                _progress?.Invoke($"{request.Db}: loading {request.ApplyPath} single-user…");
                DfLoader.Result loaded;
                try   { loaded = await _ports.Load(request.Db, request.ApplyPath); }
                catch (Exception ex) { loaded = new DfLoader.Result(false, ex.Message, [], [], ex.Message, null, ""); }
                // On failure the first rejected entries name what was refused.
                var loadDetail = loaded.Success || loaded.Rejected.Count == 0
                    ? loaded.Detail
                    : $"{loaded.Detail}: {string.Join(" | ", loaded.Rejected.Take(3).Select(x => x.ToString()))}";
                steps.Add(new Step("Load", loaded.Success, loadDetail));
                isLoaded = loaded.Success;

                // This continue still runs the finally block. Brokers stopped for a failed load
                // are restarted, and the outcome is recorded with Loaded false.
                if (!loaded.Success) continue;

                (bool ok, string detail) stamp;
                // The version is stamped only after a successful load, so a recorded version never
                // names a change that was refused.
                try   { stamp = await _ports.Stamp(request.Db, request.Version, request.Checksum, request.AppliedBy); }
                catch (Exception ex) { stamp = (false, ex.Message); }
                steps.Add(new Step("Stamp", stamp.ok, stamp.detail));
                // When the stamp fails after a good load, Applied stays false and Loaded is true.
                // Summary then points to a manual schema record.
                applied = stamp.ok;
            }
            finally
            {
                // RESTART — always, whether the load or the stamp failed or threw
                if (running)
                {
                    // The restore flag is always true here, so a broker that was running gets one
                    // start attempt. If the start fails, the outcome reports BrokersUp false and
                    // Summary tells the operator to start it by hand.
                    brokersUp = await StartAndRecord(request.Db, steps, restore: true);
                }
                else
                {
                    // A database that was down before the window is never started here, and its
                    // BrokersUp stays true.
                    leftDown = true;
                    steps.Add(new Step("Start", Ok: true, "left stopped (was down before the window)"));
                }
                outcomes.Add(new Outcome(request.Db, applied, brokersUp, steps) { LeftDown = leftDown, Loaded = isLoaded });
            }
        }

        return Order(outcomes, requests);
    }

    /// <summary>
    /// Start failures and exceptions are recorded as a failed Start step and returned as false.
    /// This call never throws back into the finally block that calls it.
    /// </summary>
    private async Task<bool> StartAndRecord(string db, List<Step> steps, bool restore)
    {
        if (!restore)
        {
            steps.Add(new Step("Start", Ok: true, "left stopped (was down before the window)"));
            return true;
        }

        _progress?.Invoke($"{db}: starting brokers…");
        (bool ok, string detail) result;
        try   { result = await _ports.Start(db); }
        catch (Exception ex) { result = (false, ex.Message); }

        steps.Add(new Step("Start", result.ok, result.detail));
        return result.ok;
    }

    /// <summary>
    /// Each request's database is looked up by case-insensitive name. Every request reaches an
    /// outcome before this runs, so First finds a match. Duplicate names would already have thrown
    /// in the ToDictionary that builds the loggers.
    /// </summary>
    private static IReadOnlyList<Outcome> Order(List<Outcome> outcomes, IReadOnlyList<Request> requests) =>
        requests.Select(r => outcomes.First(o => o.Db.Equals(r.Db, StringComparison.OrdinalIgnoreCase)))
                .ToList();

    /// <summary>One logged step of an instance's run.</summary>
    public sealed record Step(string Name, bool Ok, string Detail);

    /// <summary>
    /// The outcome of backing up the whole set.
    /// </summary>
    /// <remarks>
    /// <see cref="Failures"/> says WHICH of them could not be backed up and why.
    /// </remarks>
    public sealed record BackupOutcome(bool Ok, string Detail, IReadOnlyDictionary<string, string>? Failures = null)
    {
        /// <summary><see cref="Detail"/> with every failure listed against the database it names.</summary>
        public string Describe() =>
            Failures is { Count: > 0 }
                ? $"{Detail} — {string.Join("; ", Failures.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}: {kv.Value}"))}"
                : Detail;
    }

    /// <summary>One instance's stop → load → stamp → restart, and whether it landed.</summary>
    public sealed record Outcome(string Db, bool Applied, bool BrokersUp, IReadOnlyList<Step> Steps)
    {
        /// <summary>True when the brokers were down before the window and were left down afterwards.</summary>
        public bool LeftDown { get; init; }

        /// <summary>
        /// True when <see cref="Ports.Load"/> succeeded — independent of whether the version was then stamped.
        /// </summary>
        public bool Loaded { get; init; }

        /// <summary>
        /// The checks run in order, so the Loaded case wins over LeftDown. A database that was
        /// loaded but not stamped always asks for the version to be recorded, even if it was left
        /// stopped.
        /// </summary>
        public string Summary => (Applied, BrokersUp) switch
        {
            (true,  true)  => LeftDown
                ? $"{Db}: applied offline and stamped; left stopped (was down before the window)"
                : $"{Db}: applied offline and stamped; brokers restarted",
            (true,  false) => $"{Db}: applied and stamped, but the brokers did NOT come back — run 'dalrofen-dba start {Db} --execute' now",
            (false, true)  when Loaded => $"{Db}: loaded, but the version was NOT stamped — run 'dalrofen-dba schema record {Db} --version <version>'; brokers are up",
            (false, true)  when LeftDown => $"{Db}: not applied — stopped at '{Steps.LastOrDefault(s => !s.Ok)?.Name}': {Steps.LastOrDefault(s => !s.Ok)?.Detail}; left stopped (was down before the window)",
            (false, true)  => $"{Db}: not applied — stopped at '{Steps.LastOrDefault(s => !s.Ok)?.Name}': {Steps.LastOrDefault(s => !s.Ok)?.Detail}; brokers are up",
            (false, false) when Loaded => $"{Db}: loaded, but the version was NOT stamped AND the brokers are down — run 'dalrofen-dba start {Db} --execute' now",
            _              => $"{Db}: not applied AND the brokers are down — stopped at '{Steps.LastOrDefault(s => !s.Ok)?.Name}': {Steps.LastOrDefault(s => !s.Ok)?.Detail}. Run 'dalrofen-dba start {Db} --execute' now"
        };
    }

    /// <summary>One instance, by the database it belongs to: <see cref="Db"/> is the handle every other verb takes.</summary>
    public sealed record Request(
        string Db,
        string ApplyPath,
        string Version,
        string? Checksum,
        string  AppliedBy,
        bool    DisconnectActive);

    /// <summary>
    /// The seams the orchestrator drives, into the broker — so the stop → load →
    /// stamp → restart order is testable without one.
    /// </summary>
    public sealed class Ports
    {
        /// <summary>
        /// Every session connected to <paramref name="db"/>'s databases, and which of them are mid-transaction.
        /// </summary>
        public required Func<string, Task<ConnectedSessions.Result>> ListSessions { get; init; }

        /// <summary><c>true</c> when the database's brokers are running.</summary>
        public required Func<string, Task<bool>> IsRunning { get; init; }

        public required Func<IReadOnlyList<string>, Task<BackupOutcome>> Backup { get; init; }
        public required Func<string, Task<(bool ok, string detail)>> Stop { get; init; }
        public required Func<string, Task<(bool ok, string detail)>> Start { get; init; }
        public required Func<string, string, Task<DfLoader.Result>> Load { get; init; }
        public required Func<string, string, string?, string, Task<(bool ok, string detail)>> Stamp { get; init; }
    }
}
