namespace Telvonex.Dalrofen.Dba.Core.Workflows;

/// <summary>
/// Maps what just ran to what an operator would plausibly do next.
/// </summary>
/// <remarks>
/// <para>
/// The order of the operations in this tool is the product, and it used to live
/// only in documentation — which meant it was learned by reading, or learned by
/// breaking something.
/// </para>
/// <para>
/// This is the sequence made visible. It is deliberately advice, not
/// automation: <c>ai switch</c> is safe on its own, while <c>ai enable</c>
/// needs scheduled switching and archiving afterwards, and building those into
/// one command would make the dangerous thing the default.
/// </para>
/// </remarks>
public static class WorkflowMap
{
    /// <summary>
    /// Args holds the command and its options without the executable name. CommandLine joins them
    /// with single spaces and adds no quoting, so an argument containing a space will paste as two.
    /// </summary>
    public sealed record NextStep(string Label, string[] Args, string Why)
    {
        /// <summary>How to actually run it, ready to paste.</summary>
        public string CommandLine => "dalrofen-dba " + string.Join(' ', Args);
    }

    /// <param name="ranArgs">The arguments of the command that just finished — the command and what follows it, not the executable path.</param>
    /// <param name="exitCode">0 = success; anything else is a failure. Several suggestions are only true on success (you cannot schedule an AI step for an <c>enable</c> that did not take).</param>
    public static IReadOnlyList<NextStep> SuggestNext(string[] ranArgs, int exitCode)
    {
        // An empty argument list gets no suggestions rather than an index error on ranArgs[0].
        if (ranArgs.Length == 0)
            return [];

        // Help, version and completion requests have no next step.
        switch (ranArgs[0].ToLowerInvariant())
        {
            // Only the first argument is checked, case-insensitively, so "db --help" still reaches
            // the rules below.
            case "help" or "--help" or "-h" or "-?" or "-v" or "version" or "--version" or "completion":
                return [];
        }

        // First argument is the command; the rest may be sub-commands or options.
        var positional = ranArgs.Where(a => !a.StartsWith('-')).Select(a => a.ToLowerInvariant()).ToArray();
        // Only exit code 0 counts as success; any non-zero code, including a negative one, is a
        // failure.
        var succeeded = exitCode == 0;
        // The execute suggestion, if any, comes first, followed by the matched rule's steps.
        var steps = new List<NextStep>();

        // A successful preview of a changing command: the real run is one flag away.
        if (!ranArgs.Any(a => a is "--execute" or "-x" or "--apply") && succeeded && MatchesMutating(positional))
            steps.Add(new NextStep("Run the same command for real", [.. ranArgs, "--execute"],
                "This was a preview — nothing has changed yet."));

        // Longest matching key wins.
        var rule = _rules
            .Where(r => KeyMatches(r.Key, positional))
            .Where(r => r.When switch { When.OnSuccess => succeeded, When.OnFailure => !succeeded, _ => true })
            .OrderByDescending(r => r.Key.Count(c => c == ' '))
            .FirstOrDefault();

        // With no matching rule, the list holds at most the execute suggestion, and may be empty.
        if (rule is not null)
        {
            // The version comes from the command that ran, not from the rule, so one rule serves
            // every version the operator might compare.
            var version = ResolveSchemaVersion(ranArgs);
            steps.AddRange(rule.Steps.Select(step => CarrySchemaVersion(step, version)));
        }

        return steps;
    }

    // ── rules ─────────────────────────────────────────────────────────────────

    private enum When { Always, OnSuccess, OnFailure }

    /// <summary>Returns the schema version a schema command actually used.</summary>
    /// <remarks>
    /// The <c>migrate</c> and <c>apply</c> commands offered next must target the
    /// same version; otherwise following the suggestion after a v5 comparison
    /// would apply the v6 delta.
    /// </remarks>
    private static string? ResolveSchemaVersion(string[] ranArgs)
    {
        // Only "schema <sub>" carries a version; every other command yields null, and
        // CarrySchemaVersion then leaves the steps untouched.
        if (ranArgs.Length < 2 || !string.Equals(ranArgs[0], "schema", StringComparison.OrdinalIgnoreCase))
            return null;

        // For example, "schema compare v5 --live" yields "v5", and "schema compare --live" falls
        // back to "v6-multicurrency".
        switch (ranArgs[1].ToLowerInvariant())
        {
            case "compare" or "migrate":
                // An explicit --source or -s wins over a positional source.
                var source = FlagValue(ranArgs, "--source", "-s");
                if (!string.IsNullOrWhiteSpace(source)) return source;
                // The first non-option argument after the subcommand is taken as the source. This
                // can also be the value of some other option.
                return ranArgs.Skip(2).FirstOrDefault(arg => !arg.StartsWith('-'))
                    ?? "v6-multicurrency";
            // These read only --version; with none given, the default reference version is
            // assumed.
            case "apply" or "update":
                return FlagValue(ranArgs, "--version")
                    ?? "v6-multicurrency";
            default:
                return null;
        }
    }

    /// <summary>
    /// The first matching flag wins. The loop stops one short of the end, so a flag given last with
    /// no value yields null rather than an out-of-range read. The next argument is returned even if
    /// it starts with '-'.
    /// </summary>
    private static string? FlagValue(string[] args, params string[] names)
    {
        for (var i = 0; i < args.Length - 1; i++)
            if (names.Any(name => string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)))
                return args[i + 1];
        return null;
    }

    /// <summary>
    /// Keeps the schema version in the suggested schema commands in step with
    /// the version the operator's command used.
    /// </summary>
    private static NextStep CarrySchemaVersion(NextStep step, string? version)
    {
        // The rule table already names the default version literally, so null, blank or default
        // leaves the step as written.
        if (string.IsNullOrWhiteSpace(version) ||
            string.Equals(version, "v6-multicurrency", StringComparison.OrdinalIgnoreCase))
            return step;

        // Non-schema steps such as "status" or "maintenance status" never carry a version.
        if (step.Args.Length < 2 ||
            !string.Equals(step.Args[0], "schema", StringComparison.OrdinalIgnoreCase))
            return step;

        // This works on a copy because the rule arrays are static and shared across calls; writing
        // into step.Args would change every later suggestion.
        var args = step.Args.ToList();
        switch (args[1].ToLowerInvariant())
        {
            // This replaces the version slot in ["schema","migrate","v6-multicurrency","--live"],
            // giving "schema migrate v5 --live". A bare "schema migrate" is left as is.
            case "migrate" when args.Count > 2:
                args[2] = version;
                break;
            // If --version has a value it is overwritten; otherwise it is appended. For example,
            // ["schema","update"] becomes "schema update --version v5".
            case "apply" or "update":
                var existing = args.FindIndex(arg =>
                    string.Equals(arg, "--version", StringComparison.OrdinalIgnoreCase));
                if (existing >= 0 && existing + 1 < args.Count)
                    args[existing + 1] = version;
                else
                    args.AddRange(["--version", version]);
                break;
            // ["schema","compare","--live"] becomes "schema compare v5 --live". An index of 2 is
            // valid because Count is at least 2 here.
            case "compare":
                // Compare's first positional is the source.
                args.Insert(2, version);
                break;
            // Other schema steps, such as "schema status", pass through unchanged.
            default:
                return step;
        }

        // The step is copied with new Args so the shared rule entry keeps its original values.
        return step with { Args = [.. args] };
    }

    /// <summary>
    /// Keys are matched as leading positional tokens, case-insensitively. The most specific key
    /// wins, and among keys of equal length the first entry here that passes its When filter wins.
    /// "maintenance end" and "schema update" therefore need separate success and failure entries,
    /// which the When filter tells apart.
    /// </summary>
    private static readonly Rule[] _rules =
    [
        // ── discover → configure ──
        new("discover", When.OnSuccess, [
            new("Validate the configuration", ["setup", "validate"],
                "Confirms the discovered paths and ports actually resolve."),
        ]),
        new("setup validate", When.OnFailure, [
            new("Regenerate the config files", ["setup", "generate"],
                "Rewrites the .ini/.pf from the master config."),
        ]),
        new("setup generate", When.OnSuccess, [
            new("Validate the configuration", ["setup", "validate"],
                "Checks what was just written before anything depends on it."),
            new("Generate the shortcuts", ["setup", "shortcuts"],
                "Launchers point at these .ini/.pf — regenerate them together or they drift."),
        ]),
        new("profile", When.OnSuccess, [
            new("Show the resulting configuration", ["config", "show"],
                "Confirms which profile is now active."),
        ]),
        new("creds set", When.OnSuccess, [
            new("Confirm the credential resolves", ["creds", "status"],
                "Never prints the password — only whether one is set."),
        ]),

        // ── lifecycle ──
        new("start", When.OnSuccess, [
            new("Check broker port health", ["status"], "Confirms every broker is actually listening."),
            new("Read live database metrics", ["health"], "Users, buffer hit ratio, locks, area occupancy."),
        ]),
        new("stop", When.OnSuccess, [
            new("Check broker port health", ["status"], "Confirms the ports are released."),
        ]),
        new("restart", When.OnSuccess, [
            new("Check broker port health", ["status"], "Confirms they came back up."),
            new("Read live database metrics", ["health"], "Confirms they are well, not just listening."),
        ]),

        // ── maintenance window: databases stopped, services answered ──
        // Order matters and is the reason this verb exists: schema/structure work
        // needs exclusive access.
        new("maintenance start", When.OnSuccess, [
            new("Run the work, then close the window", ["maintenance", "end"],
                "The databases are stopped. schema apply --offline, structure repair and restore run inside the window; 'end' starts everything back."),
            new("Extend the lease for long work", ["maintenance", "renew"],
                "A window that outlives its --max-duration is reported stale and the bridge resumes connections."),
        ]),
        new("maintenance end", When.OnSuccess, [
            new("Check broker port health", ["status"], "Confirms every database came back."),
            new("Confirm the schema is where you think it is", ["schema", "compare", "--live"],
                "The window exists for schema/structure work; compare is the only proof the databases are at the reference."),
        ]),
        new("maintenance end", When.OnFailure, [
            new("See what is still down", ["maintenance", "status"],
                "The marker is kept when anything failed to start — status names the databases and services."),
        ]),
        new("maintenance abort", When.Always, [
            new("Bring the databases back when ready", ["start"],
                "Abort deliberately leaves them down; 'start' is the way back."),
        ]),

        // ── diagnosis ──
        new("status", When.Always, [
            new("Read live database metrics", ["health"], "'status' answers is it listening; 'health' answers is it well."),
            new("Tail a broker log", ["logs"], "The .lg file explains a broker that won't start."),
        ]),
        new("health", When.Always, [
            new("Check after-imaging state", ["ai", "status"], "Without after-imaging, recovery can only reach the last full backup."),
            new("Check storage areas and extents", ["structure", "status"],
                "Fixed-length areas that fill up stop the database — 'structure extend' adds room."),
        ]),

        // ── backup & restore ──
        new("backup", When.OnSuccess, [
            new("Check after-imaging state", ["ai", "status"],
                "After-imaging needs a full backup first — you have just taken one."),
            new("Back up the config files", ["backup", "config"],
                "A database restore still needs the .ini/.pf/DSNs that point at it."),
        ]),
        new("restore", When.OnSuccess, [
            new("Check storage areas and extents", ["structure", "status"],
                "A restore is the usual cause of missing or off-path extents."),
            new("Verify the schema against the reference", ["schema", "compare", "--live"],
                "Confirms the restored database is at the version you expect."),
        ]),

        // ── after-imaging lifecycle ──
        new("ai status", When.Always, [
            new("Rotate to the next extent", ["ai", "switch"], "Frees the current extent for archiving."),
            new("Archive full extents", ["ai", "archive"], "Copies them out, then marks them empty."),
        ]),
        new("ai enable", When.OnSuccess, [
            new("Schedule the switch every hour", ["schedule", "install", "--type", "ai-switch", "--schedule", "hourly"],
                "REQUIRED: with no empty extent left, OpenEdge stops the database (3784)."),
            new("Schedule the archive daily", ["schedule", "install", "--type", "ai-archive", "--schedule", "daily", "--at", "03:00"],
                "Archiving is what frees a full extent; switching alone does not."),
            new("Confirm the new state", ["ai", "status"], "Shows how many empty extents remain."),
        ]),
        new("ai switch", When.OnSuccess, [
            new("Archive the full extent", ["ai", "archive"],
                "Archiving is what makes the extent reusable — switching alone does not."),
        ]),
        new("ai archive", When.OnSuccess, [
            new("Confirm spare extents", ["ai", "status"], "Verifies the archived extents are empty again."),
        ]),

        // ── structure ──
        new("structure status", When.Always, [
            new("Snapshot the current .st files", ["structure", "capture"],
                "'repair' restores this snapshot — without one there is nothing to repair to."),
        ]),
        new("structure extend", When.OnSuccess, [
            new("Snapshot the new .st", ["structure", "capture"],
                "REQUIRED unless extend already refreshed it: 'repair' restores the snapshot, and one taken before the extend un-declares it."),
            new("Confirm the area can grow", ["health"],
                "Occupancy only means trouble for an area that cannot extend itself."),
        ]),
        new("structure repair", When.OnSuccess, [
            new("Confirm the extents resolve", ["structure", "status"], "Checks the repair landed."),
            new("Start the brokers", ["start"], "Repair requires them stopped; bring them back."),
        ]),

        // ── schema: compare → migrate → apply → verify ──
        new("schema compare", When.Always, [
            new("Bring the databases up to the reference", ["schema", "update"],
                "Shows what would change in plain words; with --execute it backs up, updates offline and re-checks in one go."),
            new("Generate the migration", ["schema", "migrate", "v6-multicurrency", "--live"],
                "Turns the differences into a per-database apply.df."),
        ]),
        new("schema migrate", When.OnSuccess, [
            new("Apply the migration", ["schema", "apply", "all", "--version", "v6-multicurrency"],
                "Nothing has touched a database yet — migrate only writes files."),
        ]),
        new("schema apply", When.Always, [
            new("Verify against the live databases", ["schema", "compare", "--live"],
                "'Apply (safe to add)' must be 0. The apply summary alone is not proof."),
        ]),
        new("schema update", When.OnSuccess, [
            new("Which update this site is on", ["schema", "status"],
                "Shows the version now stamped in each database."),
        ]),
        new("schema update", When.OnFailure, [
            new("See whether anything is still stopped", ["maintenance", "status"],
                "A run that did not finish keeps its maintenance window open — status names what is still down."),
        ]),
        new("schema status", When.Always, [
            new("Verify against the live databases", ["schema", "compare", "--live"],
                "'status' is the tool's own record; only 'compare' reads the databases."),
        ]),
    ];

    // Command path prefixes that CHANGE something rather than report on it.
    // Used only to decide whether to suggest re-running with --execute, which
    // would be wrong for `status` and `compare` (there is nothing to execute).
    private static readonly string[] _mutating =
    [
        "start", "stop", "restart", "backup", "restore", "schedule", "maintenance",
        "setup generate", "setup shortcuts", "setup keygen", "setup ports", "setup firewall", "setup odbc",
        "schema init", "schema migrate", "schema apply", "schema update", "schema absorb", "schema record",
        "structure capture", "structure repair", "structure relocate", "structure extend",
        "ai enable", "ai switch", "ai archive", "creds rotate",
    ];

    /// <summary>
    /// Entries match as prefixes, so "maintenance" covers every maintenance subcommand, including
    /// "maintenance status".
    /// </summary>
    private static bool MatchesMutating(string[] positional) => _mutating.Any(m => KeyMatches(m, positional));

    private sealed record Rule(string Key, When When, NextStep[] Steps);

    /// <summary>
    /// The key must be a leading prefix of the positional arguments. For example, "ai switch"
    /// matches "ai switch db1" but not "ai" alone, and "start" matches "start sports". Extra
    /// positionals after the key are ignored.
    /// </summary>
    private static bool KeyMatches(string key, string[] positional)
    {
        var tokens = key.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A key longer than the command that ran can never match, which also keeps positional[i]
        // in range below.
        if (tokens.Length > positional.Length) return false;
        return !tokens.Where((t, i) => !string.Equals(t, positional[i], StringComparison.OrdinalIgnoreCase)).Any();
    }
}
