namespace Telvonex.Dalrofen.Dba.Core;

/// <summary>
/// Resolves where the DBA tool keeps its on-site state.
///
/// State lives under the machine-wide <c>%ProgramData%</c> root rather than a Windows account, so the
/// service identity can change without orphaning credentials or settings. Legacy files in a
/// <c>config\</c> directory next to the binaries are still resolvable for migration.
///
/// Kept in Core (dependency-free) so every component resolves the same paths.
/// </summary>
public static class SiteStatePaths
{
    /// <summary><c>%ProgramData%\Telvonex Solutions\Dalrofen\dba</c></summary>
    public static string StateDir(string? programDataRoot = null) =>
        Path.Combine(programDataRoot ?? ProgramDataRoot(), "Telvonex Solutions", "Dalrofen", "dba");

    /// <summary>The shared icon directory.</summary>
    public static string IconsDir(string? programDataRoot = null) =>
        Path.Combine(programDataRoot ?? ProgramDataRoot(), "Telvonex Solutions", "Dalrofen", "icons");

    /// <summary>The legacy icon directory.</summary>
    public static string LegacyIconsDir(string? programDataRoot = null) =>
        Path.Combine(programDataRoot ?? ProgramDataRoot(), "Telvonex", "Dalrofen", "icons");

    /// <summary>The encrypted secret store.</summary>
    public static string CredentialsPath(string? programDataRoot = null) =>
        Path.Combine(StateDir(programDataRoot), "credentials.dat");

    /// <summary>The GUI's runtime overlay, next to the credential store.</summary>
    public static string LocalOverlayPath(string? programDataRoot = null) =>
        Path.Combine(StateDir(programDataRoot), "appsettings.local.json");

    /// <summary>
    /// Every state file except the legacy ones hangs off StateDir, so passing one programDataRoot
    /// relocates them together (tests can point it at a temporary folder).
    /// </summary>
    public static string ProfilesPath(string? programDataRoot = null) =>
        Path.Combine(StateDir(programDataRoot), "profiles.json");

    public static string LogsDir(string? programDataRoot = null) =>
        Path.Combine(StateDir(programDataRoot), "logs");

    /// <summary>Legacy <c>config\</c> directory next to the binaries.</summary>
    public static string LegacyConfigDir() =>
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");

    /// <summary>Legacy credential store location.</summary>
    public static string LegacyCredentialsPath() =>
        Path.Combine(LegacyConfigDir(), "credentials.dat");

    /// <summary>Legacy profiles file location.</summary>
    public static string LegacyProfilesPath() =>
        Path.Combine(LegacyConfigDir(), "profiles.json");

    /// <summary>The first candidate that exists, or null when none do.</summary>
    public static string? FirstExisting(params string?[] candidates)
    {
        // Order of the arguments is the priority; null or blank candidates are skipped rather than
        // passed to File.Exists.
        foreach (var c in candidates)
        {
            if (!string.IsNullOrWhiteSpace(c) && File.Exists(c))
            {
                return c;
            }
        }
        return null;
    }

    /// <summary>Case-insensitive path equality, used to recognise an already-migrated legacy file.</summary>
    public static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// <c>%ProgramData%</c>, resolved through <see cref="Environment.SpecialFolder.CommonApplicationData"/>.
    /// </summary>
    public static string ProgramDataRoot() =>
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
}
