using System.IO;

namespace Telvonex.Dalrofen.Dba.Core;

/// <summary>
/// Classifies a filesystem path as network or local.
///
/// <para>Both the UNC form and a drive letter mapped to a network share are
/// detected.</para>
/// </summary>
public static class NetworkPath
{
    public static bool IsNetwork(string? path) => IsNetwork(path, RealDriveType);

    /// <summary><paramref name="driveTypeOf"/> is injectable so the mapped-drive branch is
    /// testable without a share.</summary>
    public static bool IsNetwork(string? path, Func<string, DriveType> driveTypeOf)
    {
        // Null, empty and blank paths are treated as local.
        if (string.IsNullOrWhiteSpace(path)) return false;

        // UNC paths answer here, without consulting the drive table.
        if (path.StartsWith(@"\\", StringComparison.Ordinal)) return true;

        try
        {
            // A relative path has an empty root and so counts as local.
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrWhiteSpace(root)) return false;
            // Catches roots that only become UNC after normalization, such as a forward-slash
            // form.
            if (root.StartsWith(@"\\", StringComparison.Ordinal)) return true;
            return driveTypeOf(root) == DriveType.Network;
        }
        catch
        {
            // Malformed paths count as local instead of raising.
            return false;
        }
    }

    static DriveType RealDriveType(string root)
    {
        // A drive that cannot be queried reports Unknown, which the caller treats as local.
        try { return new DriveInfo(root).DriveType; }
        catch { return DriveType.Unknown; }
    }
}
