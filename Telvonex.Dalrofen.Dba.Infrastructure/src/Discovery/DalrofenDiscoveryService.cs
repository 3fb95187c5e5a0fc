/*
 * Finds the dalrofen application root and the database data folder by probing directories for
 * marker files, then sets a backup folder path next to the data folder. DiscoverAsync runs root
 * discovery first because a found root supplies the first data-path candidates; the data path then
 * decides BackupPath. Root probing goes through the working directory and up to three parents,
 * then fixed paths, then (on Windows) lettered drives, and the first hit wins. File-system errors
 * are caught, so a failed probe only reads as "not found", and all work is synchronous behind a
 * completed Task.
 */
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Discovery;

public class DalrofenDiscoveryService
{
    private readonly ILogger<DalrofenDiscoveryService> _logger;

    public DalrofenDiscoveryService(ILogger<DalrofenDiscoveryService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Each part is filled independently: a missing root, data path or DLC argument leaves that
    /// property at its DalrofenEnvironment default rather than failing.
    /// </summary>
    public Task<DalrofenEnvironment> DiscoverAsync(string? oeDlcPath = null)
    {
        var environment = new DalrofenEnvironment();

        var (foundRoot, dalrofenRoot, rootSource) = DiscoverDalrofenRoot();
        if (foundRoot)
        {
            environment.DalrofenRoot = dalrofenRoot;
            environment.DalrofenRootDiscoverySource = rootSource;
        }

        // When no root was found this passes null, so the sibling layer is skipped and only the
        // well-known data paths are tried.
        var (foundPath, dbDataPath) = DiscoverDbDataPath(environment.DalrofenRoot);
        if (foundPath)
        {
            environment.DbDataPath = dbDataPath;
        }

        // An explicitly supplied DLC path is used as-is.
        if (!string.IsNullOrWhiteSpace(oeDlcPath))
        {
            // DlcPath and its source are set only here; nothing else in this method probes for a
            // DLC install.
            environment.DlcPath = oeDlcPath;
            environment.DlcDiscoverySource = DiscoverySource.Configured;
        }

        if (!string.IsNullOrWhiteSpace(environment.DbDataPath))
        {
            // Example: DbDataPath C:\promundb\live has parent C:\promundb, giving
            // C:\promundb\backup; a drive root has no parent, so the ".." form (C:\..\backup) is
            // used unresolved.
            var parentDir = Directory.GetParent(environment.DbDataPath);
            environment.BackupPath = parentDir != null
                ? Path.Combine(parentDir.FullName, "backup")
                : Path.Combine(environment.DbDataPath, "..", "backup");
        }

        return Task.FromResult(environment);
    }

    private (bool Found, string? Path, DiscoverySource Source) DiscoverDalrofenRoot()
    {
        // Layer 1: Current directory + 3 levels up
        var checkDir = Directory.GetCurrentDirectory();
        // i = 0 checks the working directory itself and i = 1..3 its parents; a null parent means
        // the root was passed, so the walk stops early.
        for (int i = 0; i < 4; i++)
        {
            var dirToCheck = i == 0 ? checkDir : GetParentPath(checkDir, i);
            if (dirToCheck == null) break;
            if (IsDalrofenRoot(dirToCheck))
            {
                _logger.LogDebug("Found dalrofen root at current/parent dir: {Path}", dirToCheck);
                return (true, dirToCheck, DiscoverySource.MarkerFile);
            }
        }

        // Layers 2-3: Well-known paths and drive-letter guesses
        foreach (var wellKnownPath in WellKnownDalrofenRoots)
        {
            if (IsDalrofenRoot(wellKnownPath))
            {
                _logger.LogDebug("Found dalrofen root at well-known path: {Path}", wellKnownPath);
                return (true, wellKnownPath, DiscoverySource.WellKnownPath);
            }
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Letters are tried in the array's order, and the drive root is checked before its
            // dalrofen subfolder, so the first match in that sequence wins.
            foreach (var letter in DriveLettersToScan)
            {
                // The try is per letter, so an error on one drive moves on to the next letter
                // instead of ending the scan.
                try
                {
                    var drivePath = $@"{letter}:\";
                    if (!Directory.Exists(drivePath))
                        continue;

                    // Check drive root itself
                    if (IsDalrofenRoot(drivePath))
                    {
                        _logger.LogDebug("Found dalrofen root at drive root: {Path}", drivePath);
                        return (true, drivePath, DiscoverySource.WellKnownPath);
                    }

                    // Check drive\dalrofen
                    var dalrofenPath = $@"{letter}:\dalrofen";
                    if (IsDalrofenRoot(dalrofenPath))
                    {
                        _logger.LogDebug("Found dalrofen root on mapped drive: {Path}", dalrofenPath);
                        return (true, dalrofenPath, DiscoverySource.WellKnownPath);
                    }
                }
                catch
                {
                    // Skip errors on unmapped drives
                }
            }
        }

        _logger.LogDebug("Could not auto-discover dalrofen root");
        return (false, null, DiscoverySource.Unknown);
    }

    private (bool Found, string? Path) DiscoverDbDataPath(string? dalrofenRoot)
    {
        // Candidates are checked in insertion order, so root-relative folders outrank the fixed
        // list; a path added twice is just checked twice.
        var candidatePaths = new List<string>();

        // Layer 1: sibling of the dalrofen root (dalrofen/../promundb/live)
        if (!string.IsNullOrWhiteSpace(dalrofenRoot))
        {
            var parentDir = Directory.GetParent(dalrofenRoot);
            if (parentDir != null)
            {
                // Example: root D:\dalrofen has parent D:\, giving D:\promundb\live, then
                // D:\promundb, then the C: pair below because the root's first letter is not 'C'.
                candidatePaths.Add(Path.Combine(parentDir.FullName, "promundb", "live"));
                candidatePaths.Add(Path.Combine(parentDir.FullName, "promundb"));

                // If dalrofen is NOT on C:, also try C:\promundb
                if (dalrofenRoot.Length >= 2 && dalrofenRoot[1] == ':' && dalrofenRoot[0] != 'C')
                {
                    candidatePaths.Add(@"C:\promundb\live");
                    candidatePaths.Add(@"C:\promundb");
                }
            }
        }

        // Layer 2: Well-known DB paths
        candidatePaths.AddRange(WellKnownDbDataPaths);

        // Check each candidate for .db or .st files
        foreach (var candidatePath in candidatePaths)
        {
            try
            {
                if (!Directory.Exists(candidatePath))
                    continue;

                // Only the folder's own files are looked at; one .db or one .st file is enough to
                // accept it.
                var hasDbFiles = Directory.GetFiles(candidatePath, "*.db", SearchOption.TopDirectoryOnly).Length > 0;
                var hasStFiles = Directory.GetFiles(candidatePath, "*.st", SearchOption.TopDirectoryOnly).Length > 0;

                if (hasDbFiles || hasStFiles)
                {
                    _logger.LogDebug("Found DB data path: {Path}", candidatePath);
                    return (true, candidatePath);
                }
            }
            catch
            {
                // Skip inaccessible paths
            }
        }

        _logger.LogDebug("Could not auto-discover DB data path");
        return (false, null);
    }

    /// <summary>
    /// A folder counts as a root when it exists and holds any one of MarkerFiles; two of the
    /// markers are relative subpaths, so a setup or dba subfolder must exist too.
    /// </summary>
    public static bool IsDalrofenRoot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        try
        {
            if (!Directory.Exists(path))
                return false;

            foreach (var markerFile in MarkerFiles)
            {
                var markerPath = Path.Combine(path, markerFile);
                if (File.Exists(markerPath))
                {
                    return true;
                }
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Walks up the given number of levels, e.g. C:\a\b\c with 2 gives C:\a; returns null if the
    /// walk passes the drive root or the path can't be parsed.
    /// </summary>
    private static string? GetParentPath(string path, int levels)
    {
        try
        {
            var dirInfo = new DirectoryInfo(path);
            for (int i = 0; i < levels; i++)
            {
                dirInfo = dirInfo.Parent;
                if (dirInfo == null) return null;
            }
            return dirInfo.FullName;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Order here does not matter because any single existing marker makes IsDalrofenRoot return
    /// true.
    /// </summary>
    private static readonly string[] MarkerFiles =
    [
        ".openedge.json",
        "setup/dalrofen.ini",
        "dba/promundev.ini"
    ];

    private static readonly string[] WellKnownDalrofenRoots =
    [
        @"C:\dalrofen",
        @"D:\dalrofen",
        @"E:\dalrofen"
    ];

    private static readonly string[] WellKnownDbDataPaths =
    [
        @"C:\promundb\live",
        @"D:\promundb\live",
        @"C:\promundb"
    ];

    private static readonly char[] DriveLettersToScan = ['P', 'Z', 'X', 'Y', 'S', 'T', 'U', 'V', 'W'];
}
