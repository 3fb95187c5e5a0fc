using System.IO;

namespace Telvonex.Dalrofen.Dba.Core;

/// <summary>
/// Validation helpers for the $DLC (OpenEdge install) path. Failures while
/// probing the path are treated as "not an install" rather than raised.
/// </summary>
public static class OePathValidator
{
    /// <summary>
    /// Returns true if the DLC path points to a real installed OpenEdge
    /// directory (presence of bin\_mprosrv.exe).
    /// </summary>
    public static bool IsValidOeInstall(string? dlcPath)
    {
        if (string.IsNullOrWhiteSpace(dlcPath)) return false;
        try
        {
            // Only the presence of this one file is checked; the rest of the install is not
            // inspected.
            var marker = Path.Combine(dlcPath, "bin", "_mprosrv.exe");
            return File.Exists(marker);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the first line of the DLC \version file, or a version guessed
    /// from the directory name, or null if neither can be read.
    /// </summary>
    public static string? ReadVersion(string? dlcPath)
    {
        if (string.IsNullOrWhiteSpace(dlcPath)) return null;
        try
        {
            // Try the explicit 'version' file first (most reliable)
            var versionFile = Path.Combine(dlcPath, "version");
            if (File.Exists(versionFile))
            {
                // Trimming first means leading blank lines cannot make the first line empty.
                var raw = File.ReadAllText(versionFile).Trim();
                // e.g. "OpenEdge Release 11.7.3 as of ..."
                var firstLine = raw.Split(new[] { '\n', '\r' })[0].Trim();
                return firstLine;
            }

            // Fallback: derive from directory name (e.g. OpenEdge10.2B -> 10.2B)
            var dirName = new DirectoryInfo(dlcPath).Name;
            // Any name containing "10.2" maps to "10.2B", whatever letter the directory actually
            // carries.
            if (dirName.Contains("10.2", StringComparison.OrdinalIgnoreCase))
                return "10.2B";
            // For 11.x the whole directory name comes back, prefix included, e.g.
            // "OpenEdge11.7.3".
            if (dirName.Contains("11.", StringComparison.OrdinalIgnoreCase))
                return dirName; // contains version like 11.7.3
            return null;
        }
        catch
        {
            return null;
        }
    }
}
