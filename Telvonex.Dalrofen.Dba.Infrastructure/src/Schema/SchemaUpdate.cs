using Telvonex.Dalrofen.Dba.Configuration;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Schema;

/// <summary>
/// Updates the schema of the given databases while the services that use them are stopped.
/// The steps run in this order:
///   1. backs up the databases this update is about (<see cref="OfflineSchemaApply.Request.Db"/>);
///   2. opens the maintenance window over them;
///   3. stops the services, and records the ones it stopped in the window's marker;
///   4. applies the update with <see cref="OfflineSchemaApply"/>, re-checks the databases against
///      the reference, and stamps the revision only when the re-check finds no difference left;
///   5. starts the services it stopped, in the reverse of the order it stopped them;
///   6. closes the window, and only when every broker and every service is back up.
/// A failed backup or a window that cannot be opened ends the run with nothing changed. A service
/// that fails to stop ends the run too, after the services already stopped are started again.
/// Every operating-system effect is a port, so the sequence can be unit tested.
/// </summary>
public sealed class SchemaUpdate
{
    private readonly Ports _ports;
    private readonly Action<string>? _progress;

    public SchemaUpdate(Ports ports, Action<string>? progress = null)
    {
        _ports = ports;
        _progress = progress;
    }

    public sealed record Step(string Name, bool Ok, string Detail);

    /// <param name="requests">One <see cref="OfflineSchemaApply.Request"/> per database.</param>
    /// <param name="services">The services this update stops and restarts. A service that was
    /// already stopped reports a <see cref="ServiceChange"/> with <c>Changed = false</c> and is
    /// not started again afterwards.</param>
    public async Task<Result> RunAsync(
        IReadOnlyList<OfflineSchemaApply.Request> requests,
        IReadOnlyList<string> services)
    {
        var steps = new List<Step>();
        var dbs = requests.Select(r => r.Db).ToList();

        _progress?.Invoke($"Backing up {string.Join(", ", dbs)}…");
        var backup = await GuardBackup(() => _ports.Backup(dbs));
        steps.Add(new Step("Backup", backup.Ok, backup.Describe()));
        // Neither the window nor any service has been touched yet, so an empty Result with
        // NothingChanged is accurate.
        if (!backup.Ok) return new Result(steps, [], null, [], false) { NothingChanged = true };

        var window = await Guard(() => _ports.OpenWindow(dbs));
        steps.Add(new Step("Window", window.Ok, window.Detail));
        // Reached only after a successful backup; nothing is stopped yet, so there is nothing to
        // restart.
        if (!window.Ok) return new Result(steps, [], null, [], false) { NothingChanged = true };

        // Every service this update stopped, in order, so the window's marker can name them.
        var stopped = new List<string>();
        foreach (var name in services)
        {
            _progress?.Invoke($"Stopping {name}…");
            var outcome = await GuardService(() => _ports.StopService(name));
            steps.Add(new Step("Stop " + name, outcome.Ok, outcome.Detail));
            // A stop that changed something is recorded even when it is reported as failed, so the
            // rollback starts that service again too; a service that was already stopped (Changed
            // = false) is never started by this run.
            if (outcome.Changed) stopped.Add(name);
            if (!outcome.Ok)
            {
                // The services already stopped are started again before the failure is reported;
                // the window is closed only when all of them came back.
                var failedToStart = await StartServices(stopped, steps);
                // NothingChanged is true only when every stopped service came back; the window is
                // closed only in that case, and WindowOpen stays true when the close itself fails.
                return new Result(steps, [], null, failedToStart,
                    WindowOpen: !(failedToStart.Count == 0 && await Close(steps))) { NothingChanged = failedToStart.Count == 0 };
            }
        }

        // The stopped services go into the window's marker. If that fails, it is reported and the
        // run carries on: this run still restarts them itself.
        if (stopped.Count > 0)
            try { await _ports.RecordServices(stopped); }
            catch (Exception e)
            {
                // Reported as Ok, because the run itself still restarts every service in stopped.
                steps.Add(new Step("Window", true,
                    $"could not record the stopped services in the window marker ({e.Message}) — this run still restarts them"));
            }

        IReadOnlyList<OfflineSchemaApply.Outcome> outcomes = [];
        Recheck? check = null;
        bool revisionStamped = false;
        List<string> servicesDown;
        try
        {
            // A throwing Apply leaves outcomes empty, so the re-check and the stamp are skipped
            // and Succeeded stays false, but the finally block still restarts the services.
            try { outcomes = await _ports.Apply(requests); }
            catch (Exception e) { steps.Add(new Step("Apply", false, e.Message)); }

            // A loaded table or an applied revision is each reason enough to re-check.
            if (outcomes.Any(o => o.Loaded || o.Applied))
            {
                _progress?.Invoke("Checking the databases against the reference…");
                // A re-check that cannot run counts as a failed one.
                try { check = await _ports.Recheck(dbs); }
                catch (Exception e) { check = new Recheck(false, null, e.Message); }
                // The step is marked failed when Remaining is anything but 0, including null, so a
                // re-check that reports Ok with 3 differences left still shows as a failure.
                steps.Add(new Step("Re-check", check.Ok && check.Remaining == 0, check.Detail));
                // Only a re-check that finds no difference left stamps the revision.
                if (check is { Ok: true, Remaining: 0 })
                {
                    // The stamp runs only after a clean re-check; a failed stamp leaves
                    // RevisionStamped false, and the window is still closed if everything came
                    // back.
                    var stamped = await Guard(() => _ports.StampRevision(dbs));
                    steps.Add(new Step("Revision", stamped.Ok, stamped.Detail));
                    revisionStamped = stamped.Ok;
                }
            }
        }
        finally
        {
            // The services go back up whether the work succeeded, failed, or threw.
            servicesDown = await StartServices(stopped, steps);
        }

        // The window closes last, and only when every broker and every service is back up.
        bool brokersStopped = outcomes.Any(o => !o.BrokersUp);
        bool closedWindow = false;
        if (brokersStopped || servicesDown.Count > 0)
            steps.Add(new Step("Window", false,
                "left OPEN — something it stopped did not come back; fix it, then 'dalrofen-dba maintenance end --execute'"));
        else
            closedWindow = await Close(steps);

        // RevisionStamped is set here only; every earlier return leaves it false.
        return new Result(steps, outcomes, check, servicesDown,
            WindowOpen: !closedWindow) { RevisionStamped = revisionStamped };
    }

    /// <summary>
    /// Starts the stopped services in the reverse of the order they were stopped in,
    /// and REPORTS whatever did not come back rather than throwing, which would strand
    /// every service left behind. Returned so the result can keep the window open.
    /// </summary>
    private async Task<List<string>> StartServices(IReadOnlyList<string> stopped, List<Step> steps)
    {
        var failed = new List<string>();
        // Reverse order undoes the stops: services stopped as A, B, C are started as C, B, A.
        foreach (var name in stopped.Reverse())
        {
            _progress?.Invoke($"Starting {name}…");
            var outcome = await GuardService(() => _ports.StartService(name));
            steps.Add(new Step("Start " + name, outcome.Ok, outcome.Detail));
            // A failed start is only recorded and the loop carries on, so one service that stays
            // down does not keep the rest from starting.
            if (!outcome.Ok) failed.Add(name);
        }
        return failed;
    }

    /// <summary>
    /// Closes the window and records the step; returns whether it closed.
    /// </summary>
    private async Task<bool> Close(List<Step> steps)
    {
        var closed = await Guard(() => _ports.CloseWindow());
        // A closed window records "closed" in place of the port's detail; a failure keeps the
        // port's detail.
        steps.Add(new Step("Window", closed.Ok, closed.Ok ? "closed" : closed.Detail));
        return closed.Ok;
    }

    private static async Task<(bool Ok, string Detail)> Guard(Func<Task<(bool, string)>> call)
    {
        // Turns any exception into (false, message), so callers branch on Ok and never need a
        // catch of their own.
        try { return await call(); } catch (Exception e) { return (false, e.Message); }
    }

    /// <summary>
    /// A backup that throws is reported as a failed backup carrying the exception's message.
    /// </summary>
    private static async Task<OfflineSchemaApply.BackupOutcome> GuardBackup(
        Func<Task<OfflineSchemaApply.BackupOutcome>> call)
    {
        try { return await call(); } catch (Exception e) { return new OfflineSchemaApply.BackupOutcome(false, e.Message, null); }
    }

    private static async Task<ServiceChange> GuardService(Func<Task<ServiceChange>> call)
    {
        // A stop or start that throws counts as both failed and unchanged, so a service whose stop
        // threw is not added to stopped and is not started again.
        try { return await call(); } catch (Exception e) { return new ServiceChange(false, false, e.Message); }
    }

    public sealed record ServiceChange(bool Ok, bool Changed, string Detail);

    /// <summary>
    /// What the database says now: <see cref="Remaining"/> is the number of differences left
    /// by the reference-schema check (0 = the database is exactly the reference), or null when
    /// the check could not be run at all.
    /// </summary>
    public sealed record Recheck(bool Ok, int? Remaining, string Detail);

    /// <summary>
    /// What happens to the servers themselves, as ports so a test supplies them
    /// without a database server or a service.
    /// </summary>
    public sealed class Ports
    {
        /// <summary>One backup covering every database.</summary>
        public required Func<IReadOnlyList<string>, Task<OfflineSchemaApply.BackupOutcome>> Backup { get; init; }
        /// <summary>Opens the maintenance window over the databases.</summary>
        public required Func<IReadOnlyList<string>, Task<(bool Ok, string Detail)>> OpenWindow { get; init; }
        /// <summary>
        /// Writes the services this run stopped into the window's marker. May throw, which the
        /// caller reports rather than dying on.
        /// </summary>
        public required Func<IReadOnlyList<string>, Task> RecordServices { get; init; }
        public required Func<string, Task<ServiceChange>> StopService { get; init; }
        public required Func<string, Task<ServiceChange>> StartService { get; init; }
        public required Func<IReadOnlyList<OfflineSchemaApply.Request>, Task<IReadOnlyList<OfflineSchemaApply.Outcome>>> Apply { get; init; }
        public required Func<IReadOnlyList<string>, Task<Recheck>> Recheck { get; init; }
        /// <summary>
        /// Called once the re-check says the databases match the reference: records, in each
        /// database, that its schema now matches the reference schema.
        /// </summary>
        public required Func<IReadOnlyList<string>, Task<(bool Ok, string Detail)>> StampRevision { get; init; }
        public required Func<Task<(bool Ok, string Detail)>> CloseWindow { get; init; }
    }

    public sealed record Result(
        IReadOnlyList<Step> Steps,
        IReadOnlyList<OfflineSchemaApply.Outcome> Outcomes,
        Recheck? Check,
        IReadOnlyList<string> ServicesNotRestarted,
        bool WindowOpen)
    {
        /// <summary>Nothing was left stopped or changed, so there is nothing to put back.</summary>
        public bool NothingChanged { get; init; }

        /// <summary>
        /// The databases were re-checked against the reference and the revision was stamped.
        /// </summary>
        public bool RevisionStamped { get; init; }

        /// <summary>The reference schema is in place, every broker is running, every
        /// service is back, and the window is closed.</summary>
        public bool Succeeded => Outcomes.Count > 0
            && Outcomes.All(o => o.Applied && o.BrokersUp)
            && Check is { Ok: true, Remaining: 0 }
            && RevisionStamped
            && ServicesNotRestarted.Count == 0
            && !WindowOpen;
    }
}
