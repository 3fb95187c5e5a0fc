
namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>Lists the OTHER live sessions on a Dalrofen database - the sessions a schema run must wait for or
/// may disrupt. Login and listing share one bounded `_Connect` query. Never kills anything.</summary>
public static class ConnectedSessions
{
    private const string Prefix = "SESSION|";

    // One row per peer: usr|name|type|device|pid|inTx. The `<> _MyConnection._MyConn-UserId` guard leaves
    // this probe's own connection out of the listing. Peer types kept: REMC = a remote client, SELF = a
    // local self-service client, BTCH = a batch session.
    private static readonly string Script =
        "FIND FIRST _MyConnection NO-LOCK.\n" +
        "FOR EACH _Connect NO-LOCK WHERE _Connect._Connect-Usr <> ?\n" +
        "    AND _Connect._Connect-Usr <> _MyConnection._MyConn-UserId\n" +
        "    AND LOOKUP(_Connect._Connect-Type, \"REMC,SELF,BTCH\") > 0:\n" +
        "  PUT UNFORMATTED \"SESSION|\" _Connect._Connect-Usr \"|\" _Connect._Connect-Name \"|\"\n" +
        "    _Connect._Connect-Type \"|\" _Connect._Connect-Device \"|\" _Connect._Connect-Pid \"|\"\n" +
        "    (IF _Connect._Connect-TransId > 0 THEN \"T\" ELSE \"-\") SKIP.\n" +
        "END.\n" +
        "QUIT.\n";

    /// <summary>
    /// Login and listing run as one 30-second session, so a refused login surfaces here rather than
    /// in a separate connect step.
    /// </summary>
    public static async Task<Result> ListAsync(OpenEdgeTarget target, CancellationToken ct = default)
    {
        var outcome = await ProgresSession.RunAsync(target, Script, timeout: TimeSpan.FromSeconds(30), ct: ct);
        // Checked before the error branches so every failed Result still reports whether the
        // probe's own login was refused.
        var loginRejected = ProgresSession.ContainsLoginRejection(outcome.Output);
        if (outcome.BlockingError is { } blocking)
            return new Result(false, Array.Empty<Session>(), blocking, outcome.Output) { LoginRejected = loginRejected };
        if (outcome.ExitCode != 0)
            return new Result(false, Array.Empty<Session>(),
                $"_Connect listing did not complete (exit {outcome.ExitCode}): {outcome.LastOutputLine}", outcome.Output) { LoginRejected = loginRejected };

        // Only reached on exit code 0 with no blocking error, so an empty list here means no peers
        // rather than a failed probe.
        var others = Parse(outcome.Output);
        return new Result(true, others, others.Count == 0 ? "no other sessions" : Describe(others), outcome.Output);
    }

    /// <summary>
    /// Lines without the SESSION| prefix, such as banners or messages, are skipped; rows with fewer
    /// than six fields or a non-numeric usr are dropped.
    /// </summary>
    public static IReadOnlyList<Session> Parse(string output)
    {
        var sessions = new List<Session>();
        foreach (var rawLine in output.Split('\n'))
        {
            var line = rawLine.Trim();
            if (!line.StartsWith(Prefix, StringComparison.Ordinal)) continue;
            var f = line[Prefix.Length..].Split('|');
            if (f.Length < 6 || !int.TryParse(f[0].Trim(), out var usr)) continue;
            // A pid that will not parse becomes 0, which ToString then leaves out instead of
            // printing.
            _ = int.TryParse(f[4].Trim(), out var pid);
            // Type is upper-cased so the switch in ToString matches regardless of the case the
            // database returns.
            sessions.Add(new Session(usr, f[1].Trim(), f[2].Trim().ToUpperInvariant(), f[3].Trim(), pid, f[5].Trim() == "T"));
        }
        return sessions;
    }

    public static string Describe(IReadOnlyList<Session> sessions)
    {
        // Sessions in a transaction sort first because a schema change must wait on them; ties go
        // by usr, and at most 8 are named.
        var named = sessions.OrderByDescending(s => s.InTransaction).ThenBy(s => s.Usr).Take(8).ToArray();
        var prefix = $"{sessions.Count} other session(s): ";
        // For example, 11 sessions name 8 and end with "; +3 more".
        return prefix + string.Join("; ", named.Select(s => s.ToString())) + (sessions.Count > 8 ? $"; +{sessions.Count - 8} more" : "");
    }

    /// <summary>Type is the upper-cased `_Connect-Type` (REMC/SELF/BTCH); InTransaction = open
    /// _Connect-TransId.</summary>
    public sealed record Session(int Usr, string Name, string Type, string Device, int Pid, bool InTransaction)
    {
        public override string ToString()
        {
            var kind = Type switch { "REMC" => "remote", "SELF" => "local", "BTCH" => "batch", _ => Type.ToLowerInvariant() };
            var who = string.IsNullOrEmpty(Name) ? "(anonymous)" : Name;
            var from = string.IsNullOrEmpty(Device) ? "" : " from " + Device;
            var at = Pid > 0 ? $" pid {Pid}" : "";
            var tx = InTransaction ? ", in transaction" : "";
            return $"usr {Usr} {who} ({kind}{from}{at}{tx})";
        }
    }

    public sealed record Result(bool Success, IReadOnlyList<Session> Others, string Detail, string RawOutput)
    {
        /// <summary>True when the probe's OWN login was rejected. Surfaced explicitly because a rejected
        /// login leaves Others empty, which would otherwise read the same as "no peer sessions".</summary>
        public bool LoginRejected { get; init; }
    }
}
