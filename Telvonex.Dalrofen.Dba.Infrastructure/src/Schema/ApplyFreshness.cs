namespace Telvonex.Dalrofen.Dba.Infrastructure.Schema;

/// <summary>
/// How a database's applied schema compares with the current <c>apply.df</c>
/// (<see cref="SchemaVersionTracker.CheckFreshnessAsync"/>).
/// </summary>
public enum ApplyFreshness
{
    /// <summary>Not worked out (no apply file to compare).</summary>
    Unknown,
    /// <summary>This exact file, version and checksum, is already applied.</summary>
    Current,
    /// <summary>Same version applied, but the file changed since: apply the difference (repair).</summary>
    Changed,
    /// <summary>No applied record for this version.</summary>
    Untracked,
    /// <summary>Applied at this version, but a checksum is missing so the content can't be compared.</summary>
    ContentUnknown,
}
