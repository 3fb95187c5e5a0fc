namespace Telvonex.Dalrofen.Dba.Core;

/// <summary>
/// One destructive command this framework will run only once a backup exists.
/// </summary>
public sealed record GatedCommand(
    string Command,
    string? Sub,
    ChangeKind Kind,
    string Why);

/// <summary>
/// What one database's backup state is: the age of its newest backup in hours,
/// or null when it has none.
/// </summary>
public sealed record BackupStanding(string Database, double? AgeHours)
{
    /// <summary>True when at least one backup exists for this database.</summary>
    public bool HasBackup => AgeHours is not null;
}

/// <summary>
/// The result of checking a destructive command against the backups.
/// </summary>
public sealed record BackupDecision(
    BackupVerdict Verdict,
    GatedCommand? Gated,
    IReadOnlyList<BackupStanding> Standing,
    double MaxAgeHours)
{
    /// <summary>The databases this command would act on that have no backup at all.</summary>
    public IReadOnlyList<string> NeverBackedUp =>
        Standing.Where(s => !s.HasBackup).Select(s => s.Database).ToList();

    /// <summary>The databases whose newest backup is older than the policy allows.</summary>
    public IReadOnlyList<string> Stale =>
        Standing.Where(s => s.AgeHours > MaxAgeHours).Select(s => s.Database).ToList();

    /// <summary>The oldest backup across the command's databases, in hours. Null when nothing has one.</summary>
    public double? WorstAgeHours =>
        Standing.Where(s => s.AgeHours is not null).Select(s => s.AgeHours!.Value)
            .DefaultIfEmpty().Max() is var m && m != 0 ? m : null;
}

/// <summary>
/// The rule that stops a destructive command running before its backup exists.
///
/// <para>Pure: the decision is computed from a list of <see
/// cref="BackupStanding"/>, so it is tested without a shell, a share, or a
/// clock. A command gates itself by naming its row.</para>
/// </summary>
public static class BackupPrecondition
{
    /// <summary>
    /// The oldest, in hours, that a database's newest backup may be before a
    /// destructive command on it is refused.
    /// </summary>
    public const double DefaultMaxAgeHours = 24;

    /// <summary>
    /// The destructive commands, keyed by command and sub. A row without a sub
    /// gates the command whatever its sub.
    /// </summary>
    static readonly GatedCommand[] Gated =
    {
        new("restore", null, ChangeKind.Destructive,
            "A restore replaces the database's contents. Everything entered since the "
            + "backup you are restoring is gone, and only a backup taken now can bring it back."),
        new("schema", "apply", ChangeKind.Structural,
            "Applying an update rewrites table definitions across the databases. If it "
            + "goes wrong, a backup is the only way back."),
        new("structure", "repair", ChangeKind.Structural,
            "Repair rewrites the storage layout from a saved snapshot. If the snapshot "
            + "is stale, the database can be left pointing at files that do not match it."),
        new("structure", "relocate", ChangeKind.Structural,
            "Relocating moves a database's files to another folder. An interrupted move "
            + "can leave the database unusable."),
    };

    /// <summary>
    /// The destructive commands the framework gates.
    /// <see cref="GatedCommand.Why"/> is the operator's next sentence.
    /// </summary>
    public static IReadOnlyList<GatedCommand> All => Gated;

    /// <summary>The gated command a command/sub pair names, or null if it is not gated.</summary>
    public static GatedCommand? Find(string command, string? sub)
    {
        // A blank command never matches a row, so it always comes back not gated.
        if (string.IsNullOrWhiteSpace(command)) return null;
        // Rows are checked in array order and the first match wins, so a row without a sub covers
        // every sub of its command.
        return Gated.FirstOrDefault(g =>
            g.Command.Equals(command.Trim(), StringComparison.OrdinalIgnoreCase)
            && (g.Sub is null
                || (sub is not null && sub.Trim().StartsWith(g.Sub, StringComparison.OrdinalIgnoreCase))));
    }

    /// <summary>
    /// Whether a destructive command may run.
    ///
    /// <list type="bullet">
    ///   <item>Not gated → <see cref="BackupVerdict.NotGated"/>: no backup
    ///   needed.</item>
    ///   <item>No databases to act on → satisfied.</item>
    ///   <item>Every database has a backup no older than the maximum age →
    ///   satisfied.</item>
    ///   <item>Any database has no backup, or a stale one →
    ///   <see cref="BackupVerdict.Missing"/>: run the backup, then retry.</item>
    /// </list>
    /// </summary>
    public static BackupDecision Decide(
        string command, string? sub, IReadOnlyList<BackupStanding> standing,
        double maxAgeHours = DefaultMaxAgeHours)
    {
        // An ungated command returns before the standing is looked at, so even an empty or
        // all-stale list gives NotGated.
        var gated = Find(command, sub);
        if (gated is null)
            return new BackupDecision(BackupVerdict.NotGated, null, standing, maxAgeHours);

        // With no databases to act on, nothing can be unsafe, so the command is let through
        // without a backup.
        if (standing.Count == 0)
            return new BackupDecision(BackupVerdict.Satisfied, gated, standing, maxAgeHours);

        // A missing age fails the pattern, so one database with no backup makes the whole verdict
        // Missing. An age equal to the maximum still counts as fresh: 24 passes and 24.01 does not.
        var fresh = standing.All(s => s.AgeHours is { } age && age <= maxAgeHours);
        return new BackupDecision(
            fresh ? BackupVerdict.Satisfied : BackupVerdict.Missing, gated, standing, maxAgeHours);
    }

    /// <summary>
    /// An age in hours, spoken rather than computed. Null means no backup
    /// exists, which is a different sentence from "it is old".
    /// </summary>
    public static string DescribeAge(double? ageHours) => ageHours switch
    {
        null => "never backed up",
        < 1 => "less than an hour ago",
        < 2 => "an hour ago",
        < 48 => $"{ageHours:0} hours ago",
        _ => $"{ageHours / 24:0} days ago",
    };
}
