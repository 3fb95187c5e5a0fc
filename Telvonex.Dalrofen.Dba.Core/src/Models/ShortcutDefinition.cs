namespace Telvonex.Dalrofen.Dba.Core.Models;

/// <summary>
/// Defines a desktop shortcut to be created.
/// </summary>
public sealed record ShortcutDefinition(
    /// <summary>Display name (without .lnk extension).</summary>
    string Name,

    /// <summary>Absolute path to the target executable or batch file.</summary>
    string Target,

    /// <summary>Command-line arguments to pass to the target.</summary>
    string Arguments,

    /// <summary>Working directory (Start In) for the shortcut.</summary>
    string WorkingDirectory,

    /// <summary>Human-readable description shown in shortcut properties.</summary>
    string Description,

    /// <summary>Purpose grouping controls which shortcuts are generated/offered.</summary>
    ShortcutKind Kind,

    /// <summary>Optional subfolder within the Desktop\DALROFEN tree (e.g., "ZZPM").</summary>
    string SubFolder = "",

    /// <summary>Optional custom icon path.</summary>
    string? IconPath = null)
{
    /// <summary>Full .lnk file name (Name + ".lnk").</summary>
    public string FileName => Name + ".lnk";

    /// <summary>Optional .bat wrapper file name (Name + ".bat").</summary>
    public string BatFileName => Name + ".bat";

    /// <summary>Relative path of the .lnk file, inside SubFolder when one is set.</summary>
    public string RelativePath => string.IsNullOrEmpty(SubFolder)
        ? FileName
        : Path.Combine(SubFolder, FileName);

    /// <summary>Path for the .bat wrapper, mirroring RelativePath layout.</summary>
    public string BatRelativePath => string.IsNullOrEmpty(SubFolder)
        ? BatFileName
        : Path.Combine(SubFolder, BatFileName);
}
