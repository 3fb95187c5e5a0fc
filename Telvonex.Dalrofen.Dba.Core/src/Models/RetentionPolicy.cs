namespace Telvonex.Dalrofen.Dba.Core.Models;

/// <summary>
/// Backup retention policy (GFS — Grandfather–Father–Son).
/// 
/// Controls how long full/incremental backups are kept and
/// how much free space must remain on the backup volume.
/// </summary>
public class RetentionPolicy
{
    /// <summary>Policy name (e.g., "Default", "Production").</summary>
    public string Name { get; set; } = "Default";

    /// <summary>Number of daily full backups to keep (default 7).</summary>
    public int KeepDaily { get; set; } = 7;

    /// <summary>Number of weekly full backups to keep (default 4).</summary>
    public int KeepWeekly { get; set; } = 4;

    /// <summary>Number of monthly full backups to keep (default 3).</summary>
    public int KeepMonthly { get; set; } = 3;

    /// <summary>Minimum free disk space required before running a backup (default 5 GB).</summary>
    public double MinFreeDiskGb { get; set; } = 5;

    /// <summary>Whether to verify the backup after completion.</summary>
    public bool VerifyAfterBackup { get; set; } = false;
}
