using Telvonex.Dalrofen.Dba.Core.Menu;

namespace Telvonex.Dalrofen.Dba.Web;

/// <summary>Where the installed tool lives, and the command lines it accepts.</summary>
public static class DbaToolLocation
{
    /// <summary>
    /// The installed tool's config file, or null when no installed
    /// dalrofen-dba tool is present on this machine.
    /// </summary>
    public static string? FindInstalledMasterConfig(IEnumerable<string>? programFilesRoots = null)
    {
        // Tests can pass their own roots; by default the 32-bit Program Files folder is checked
        // before the native one.
        programFilesRoots ??= new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        };

        // Blank roots are skipped so an unresolved special folder never combines into a relative
        // path; the first existing file wins.
        return programFilesRoots
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => Path.Combine(r, "Telvonex Solutions", "Tools", "dalrofen-dba", "config", "appsettings.json"))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// The command-line equivalent of a dashboard button's action id, looked
    /// up in the menu catalog.
    /// </summary>
    public static string? CommandFor(string actionId)
    {
        // Blank ids and ids absent from the catalog both yield null, meaning no command is shown.
        if (string.IsNullOrWhiteSpace(actionId)) return null;
        var action = MenuCatalog.Find(actionId);
        if (action is null) return null;
        // The sub-command is appended only when present, e.g. "dalrofen-dba backup run" or
        // "dalrofen-dba status".
        return string.IsNullOrWhiteSpace(action.Sub)
            ? "dalrofen-dba " + action.Command
            : "dalrofen-dba " + action.Command + " " + action.Sub;
    }
}
