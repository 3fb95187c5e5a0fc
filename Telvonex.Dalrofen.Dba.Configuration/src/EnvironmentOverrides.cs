using System;
using System.Collections.Generic;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;

namespace Telvonex.Dalrofen.Dba.Configuration;

/// <summary>
/// Applies the persisted <c>environment</c> block onto an environment snapshot
/// (<see cref="DalrofenEnvironment"/>).
///
/// <para>A configured value wins over the snapshot's value whenever the configured path itself is
/// usable (<see cref="IsUsableDlcPath"/> for a DLC install root, <see cref="IsUsableDirectory"/> for
/// a plain directory, <see cref="IsUsableBackupPath"/> for the backup path). An unusable configured
/// value leaves the snapshot untouched and is reported in the warnings returned by
/// <see cref="Apply"/>. The work directory is applied without a usability check.</para>
/// </summary>
public static class EnvironmentOverrides
{
    /// <summary>
    /// Whether a configured DLC path looks like a real OpenEdge install root, via
    /// <see cref="OePathValidator.IsValidOeInstall"/> unless a check is supplied.
    /// </summary>
    public static bool IsUsableDlcPath(string path, Func<string, bool>? validOeInstall = null)
        => (validOeInstall ?? OePathValidator.IsValidOeInstall)(path);

    /// <summary>
    /// Whether a configured directory path actually exists.
    /// </summary>
    public static bool IsUsableDirectory(string path, Func<string, bool>? directoryExists = null)
        => (directoryExists ?? System.IO.Directory.Exists)(path);

    /// <summary>
    /// Whether a configured backupPath is plausibly usable: the folder itself exists OR its
    /// parent does, since the backup folder may only be created when the backup runs.
    /// </summary>
    public static bool IsUsableBackupPath(string path, Func<string, bool>? directoryExists = null)
    {
        // Uses the seam when given so tests never touch the disk.
        var exists = directoryExists ?? System.IO.Directory.Exists;
        if (exists(path)) return true;

        // Trailing separators are trimmed first; otherwise "D:\bk\new\" would give "D:\bk\new" as
        // its own parent and the parent check would repeat the first one.
        var parent = System.IO.Path.GetDirectoryName(path.TrimEnd(
            System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));
        // A root such as "C:\" has no parent, so it passes only if it exists itself.
        return !string.IsNullOrWhiteSpace(parent) && exists(parent);
    }

    /// <summary>
    /// Overlay <paramref name="configured"/> onto <paramref name="effective"/>. Returns the list of
    /// configured values that were present but unusable (so the caller can log them).
    /// </summary>
    /// <param name="effective">The base snapshot; mutated in place.</param>
    /// <param name="configured">The persisted environment; null is a silent no-op.</param>
    /// <param name="directoryExists">Test seam for filesystem usability checks.</param>
    /// <param name="validOeInstall">Test seam for OE-install validity checks.</param>
    public static IReadOnlyList<string> Apply(
        DalrofenEnvironment effective,
        DalrofenEnvironmentConfig? configured,
        Func<string, bool>? directoryExists = null,
        Func<string, bool>? validOeInstall = null)
    {
        var warnings = new List<string>();
        // A missing environment block yields no warnings and leaves the snapshot unchanged.
        if (configured == null) return warnings;

        // The seams are resolved once and passed down so every check in one Apply call uses the
        // same probe.
        var dirOk = directoryExists ?? System.IO.Directory.Exists;
        var oeOk = validOeInstall ?? OePathValidator.IsValidOeInstall;

        // ── DLC ───────────────────────────────────────────────────────────────
        // A usable configured value wins over whatever the snapshot holds.
        if (!string.IsNullOrWhiteSpace(configured.DlcPath))
        {
            if (IsUsableDlcPath(configured.DlcPath, oeOk))
            {
                effective.DlcPath = configured.DlcPath;
                // Recording the source lets callers tell a configured DLC from a discovered one.
                effective.DlcDiscoverySource = DiscoverySource.Configured;
            }
            else
            {
                // Each warning is "key = value" using the JSON key name, so the user can find the
                // entry in the config file.
                warnings.Add($"environment.dlcPath = {configured.DlcPath}");
            }
        }

        // ── DalrofenRoot ────────────────────────────────────────────────────────
        if (!string.IsNullOrWhiteSpace(configured.DalrofenRoot))
        {
            if (IsUsableDirectory(configured.DalrofenRoot, dirOk))
            {
                effective.DalrofenRoot = configured.DalrofenRoot;
                effective.DalrofenRootDiscoverySource = DiscoverySource.Configured;
            }
            else
            {
                warnings.Add($"environment.dalrofenRoot = {configured.DalrofenRoot}");
            }
        }

        // ── DbDataPath ────────────────────────────────────────────────────────
        if (!string.IsNullOrWhiteSpace(configured.DbDataPath))
        {
            // Unlike DLC and DalrofenRoot, no discovery source is recorded for this path or for
            // BackupPath.
            if (IsUsableDirectory(configured.DbDataPath, dirOk))
                effective.DbDataPath = configured.DbDataPath;
            else
                warnings.Add($"environment.dbDataPath = {configured.DbDataPath}");
        }

        // ── BackupPath ────────────────────────────────────────────────────────
        if (!string.IsNullOrWhiteSpace(configured.BackupPath))
        {
            // The IsNullOrWhiteSpace guard above rules out null here.
            var path = configured.BackupPath!;

            if (IsUsableBackupPath(path, dirOk))
                effective.BackupPath = path;
            else
                warnings.Add($"environment.backupPath = {path}");
        }

        // ── WorkDir → WorkRoot ────────────────────────────────────────────────
        if (!string.IsNullOrWhiteSpace(configured.WorkDir))
            effective.WorkRoot = configured.WorkDir!;

        // Empty when every configured value was applied or absent.
        return warnings;
    }
}
