namespace Telvonex.Dalrofen.Dba.Configuration;

/// <summary>
/// A best-effort, low-confidence offer of environment-path guesses for a user who has no
/// persisted environment yet. The values are unvalidated guesses and are meant to be offered
/// to the user, not used as validated configuration.
/// </summary>
public sealed record FirstRunOffer(
    string? DlcPath = null,
    string? DalrofenRoot = null,
    string? DbDataPath = null,
    string? BackupPath = null,
    string? Host = null,
    int? SecondaryMpb = null,
    int? SecondaryReserve = null,
    int? SecondaryMa = null)
{
    /// <summary>Nothing to offer at all (no path and no host).</summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(DlcPath)
                        && string.IsNullOrWhiteSpace(DalrofenRoot)
                        && string.IsNullOrWhiteSpace(DbDataPath)
                        && string.IsNullOrWhiteSpace(BackupPath)
                        && string.IsNullOrWhiteSpace(Host);
}
