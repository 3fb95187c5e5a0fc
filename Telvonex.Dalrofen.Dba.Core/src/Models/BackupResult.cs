/*
 * Describes a backup run over several databases. BackupJob holds the request and the overall
 * outcome, and each BackupDatabaseResult records one database's file, size, success and error.
 */
namespace Telvonex.Dalrofen.Dba.Core.Models;

public class BackupJob
{
    /// <summary>
    /// The default Id is the first 8 hex characters of a new GUID formatted without hyphens, so it
    /// is short but uniqueness is not guaranteed.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public BackupType Type { get; set; }

    /// <summary>Databases to include in the backup job.</summary>
    public string[] DatabaseNames { get; set; } = Array.Empty<string>();

    public string DestinationPath { get; set; } = string.Empty;

    /// <summary>Per-database outcome.</summary>
    public BackupDatabaseResult[] DatabaseResults { get; set; } = Array.Empty<BackupDatabaseResult>();

    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public bool Succeeded { get; set; }
    public string? ErrorMessage { get; set; }
    public long? SizeBytes { get; set; }
}

public class BackupDatabaseResult
{
    public string DatabaseName { get; set; } = string.Empty;
    public string? BackupFilePath { get; set; }
    public long? SizeBytes { get; set; }
    public bool Succeeded { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Being nullable, this keeps "not recorded" apart from a failed verification.
    /// </summary>
    public bool? Verified { get; set; }
}
