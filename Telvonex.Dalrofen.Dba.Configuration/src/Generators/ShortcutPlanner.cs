using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;

namespace Telvonex.Dalrofen.Dba.Configuration.Generators;

/// <summary>
/// Computes the complete, testable set of operator shortcuts for a Dalrofen installation in a
/// deterministic folder layout. This is the single source of truth for WHAT shortcuts exist and
/// WHICH tool each invokes; a host only turns a plan into real shortcut objects.
/// </summary>
/// <remarks>
/// <para>
/// <b>Folder layout</b>: shortcuts are grouped into three named subdirectories
/// rather than dumped into one flat folder, so the operator's working set is easy to navigate.
/// They are recorded on <see cref="ShortcutDefinition.SubFolder"/>:
/// </para>
/// <list type="bullet">
///   <item>
///     <description><b>GUI</b> (<see cref="GuiFolder"/>) — the graphical client (prowin32.exe).</description>
///   </item>
///   <item>
///     <description><b>Character</b> (<see cref="CharacterFolder"/>) — the character client (_progres.exe).</description>
///   </item>
///   <item>
///     <description><b>Database</b> (<see cref="DatabaseFolder"/>) — the database-management shortcuts.</description>
///   </item>
/// </list>
/// <para>Shortcut → folder assignment (deterministic):</para>
/// <list type="bullet">
///   <item>
///     <description><b>GUI</b>: <c>DALROFEN</c> (live), <c>DALROFEN Dev</c> (dev).</description>
///   </item>
///   <item>
///     <description><b>Character</b>: <c>DALROFEN (Character)</c> (live), <c>DALROFEN Dev (Character)</c> (dev).</description>
///   </item>
///   <item>
///     <description><b>Database</b>: <c>Start Dalrofen Databases</c>, <c>Stop Dalrofen Databases</c>,
///     <c>Backup Dalrofen Databases</c>.</description>
///   </item>
/// </list>
/// <para>
/// Each application shortcut carries a client icon: the two <b>Character</b> shortcuts use
/// <see cref="CharacterIcon"/> (<c>progress.ico</c>); the <b>GUI</b> shortcuts share
/// <see cref="GuiIcon"/> (<c>DalrofenII.ico</c>).
/// </para>
/// </remarks>
public class ShortcutPlanner
{
    /// <summary>Folder name for the GUI-client shortcuts (DALROFEN / DALROFEN Dev).</summary>
    public const string GuiFolder = "GUI";

    /// <summary>Folder name for the character-client shortcuts (DALROFEN (Character) / DALROFEN Dev (Character)).</summary>
    public const string CharacterFolder = "Character";

    /// <summary>Folder name for the database-management shortcuts (Start/Stop/Backup Databases).</summary>
    public const string DatabaseFolder = "Database";

    /// <summary>Icon file for the GUI-client shortcuts.</summary>
    public const string GuiIcon = "DalrofenII.ico";

    /// <summary>Icon file for the character-client shortcuts.</summary>
    public const string CharacterIcon = "progress.ico";

    private readonly DalrofenEnvironment _env;
    /// <summary>
    /// A null directory here is simply skipped during icon resolution and is never an error.
    /// </summary>
    private readonly string? _assetsDir;
    private readonly string? _publishedDir;
    /// <summary>
    /// Whatever the IconSource, this directory is always tried last.
    /// </summary>
    private readonly string? _legacyPublishedDir;
    private readonly Func<string, bool> _fileExists;

    /// <param name="env">The runtime environment.</param>
    /// <param name="assetsDir">The configured icon source directory, or <c>null</c>.</param>
    /// <param name="fileExists">File-existence probe (injectable for tests). Defaults to the real file system.</param>
    /// <param name="publishedDir">The published icons directory, or <c>null</c> when there is none.</param>
    /// <param name="legacyPublishedDir">Optional secondary published icons directory, tried last. <c>null</c> = skip.</param>
    public ShortcutPlanner(DalrofenEnvironment env, string? assetsDir = null, Func<string, bool>? fileExists = null,
        string? publishedDir = null, string? legacyPublishedDir = null)
    {
        _env = env;
        _assetsDir = assetsDir;
        _publishedDir = publishedDir;
        _legacyPublishedDir = legacyPublishedDir;
        // When no probe is injected, the real file system is used. Tests pass a lambda to avoid
        // touching disk.
        _fileExists = fileExists ?? File.Exists;
    }

    /// <summary>The icon file names used by the application shortcuts.</summary>
    public static IReadOnlyList<string> IconFileNames => new[] { GuiIcon, CharacterIcon };

    /// <summary>
    /// True when <paramref name="path"/> is a UNC share (<c>\\host\share\…</c>) or a mapped network
    /// drive. Delegates to <see cref="NetworkPath.IsNetwork(string)"/>.
    /// </summary>
    /// <remarks>
    /// Icon resolution prefers local candidates and only falls back to a network candidate when no
    /// local one exists.
    /// </remarks>
    public static bool IsNetworkPath(string? path) => NetworkPath.IsNetwork(path);

    /// <inheritdoc cref="NetworkPath.IsNetwork(string, Func{string, DriveType})"/>
    /// <param name="driveTypeOf">Probe for the drive-type classification (injectable for tests).</param>
    public static bool IsNetworkPath(string? path, Func<string, DriveType> driveTypeOf)
        => NetworkPath.IsNetwork(path, driveTypeOf);

    /// <summary>
    /// Resolves an icon path for a shortcut in the <paramref name="source"/>-chosen preference order,
    /// preferring local candidates over UNC and mapped-network ones:
    /// <list type="bullet">
    ///   <item>
    ///     <description><see cref="IconSource.Published"/>: published dir, configured icon dir, setup dir, secondary published dir.</description>
    ///   </item>
    ///   <item>
    ///     <description><see cref="IconSource.Shipped"/>: configured icon dir, published dir, setup dir, secondary published dir.</description>
    ///   </item>
    ///   <item>
    ///     <description><see cref="IconSource.Site"/>: setup dir, published dir, configured icon dir, secondary published dir.</description>
    ///   </item>
    /// </list>
    /// Returns <c>null</c> when the icon exists in none of them.
    /// </summary>
    public string? ResolveIcon(string iconFileName, IconSource source = IconSource.Published)
    {
        // The candidate is the directory joined with the icon name, or null when it is blank or
        // the file is absent.
        string? Candidate(string? dir)
        {
            // A blank directory is treated the same as an unconfigured one. Without this check,
            // Path.Combine would yield a bare file name resolved against the current directory.
            if (string.IsNullOrWhiteSpace(dir)) return null;
            var p = Path.Combine(dir, iconFileName);
            return _fileExists(p) ? p : null;
        }

        // All four candidates are probed whatever the source is. The switch below only reorders
        // them, so every call checks the file system up to four times.
        var setup = Candidate(_env.SetupPath);
        var assets = Candidate(_assetsDir);
        var published = Candidate(_publishedDir);
        var legacy = Candidate(_legacyPublishedDir);

        // Published puts the published dir first; Shipped puts the configured icon dir first;
        // otherwise the setup dir comes first. The secondary published dir is always last.
        var ordered = source switch
        {
            IconSource.Published => new[] { published, assets, setup, legacy },
            IconSource.Shipped => new[] { assets, published, setup, legacy },
            _ => new[] { setup, published, assets, legacy },
        };

        // Local candidates win over network ones even when the network path comes earlier in the
        // order. A network path is chosen only when no local candidate exists. In that case the
        // fallback takes the first non-null entry in preference order. Example: with Published, if
        // the published dir is a UNC share and the setup dir holds the icon locally, the setup
        // path wins.
        return ordered.FirstOrDefault(p => p is not null && !IsNetworkPath(p))
               ?? ordered.FirstOrDefault(p => p is not null);
    }

    /// <summary>The graphical-client binary (<c>prowin32.exe</c>) — the live/dev <b>GUI</b>
    /// shortcuts launch it.</summary>
    public string ProwinPath => Path.Combine(_env.BinPath, "prowin32.exe");

    /// <summary>The character-mode client binary (<c>_progres.exe</c>) — the live/dev
    /// <b>Character</b> shortcuts launch this instead of prowin32.</summary>
    public string ProgresPath => Path.Combine(_env.BinPath, "_progres.exe");

    /// <summary>
    /// The client's working directory: <c>&lt;DalrofenRoot&gt;/work</c>. The <b>application</b>
    /// shortcuts launch their client from this folder; the <b>Database</b> shortcuts run from the
    /// executable's folder instead (see <see cref="PlanDbaShortcuts"/>).
    /// </summary>
    public string ClientWorkDir => Path.Combine(_env.DalrofenRoot, "work");

    /// <summary>
    /// An absolute path under the configured <see cref="DalrofenEnvironment.SetupPath"/> — e.g.
    /// <c>Setup("dalrofen.ini")</c> → <c>&lt;SetupPath&gt;/dalrofen.ini</c>.
    /// </summary>
    private string Setup(string file) => Path.Combine(_env.SetupPath, file);

    /// <summary>
    /// An absolute path under the <c>live</c> folder of the setup tree —
    /// <c>Live("dalrofen.pf")</c> → <c>&lt;SetupPath&gt;/live/dalrofen.pf</c>.
    /// </summary>
    private string Live(string file) => Path.Combine(_env.SetupPath, "live", file);

    /// <summary>
    /// The four <b>application client</b> shortcuts (Dalrofen / Dalrofen Dev, graphical client + character
    /// client), each launched from <see cref="ClientWorkDir"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>GUI</b>: <c>DALROFEN</c> (live → <c>dalrofen.ini</c>/<c>live/dalrofen.pf</c> plus <c>-p key.p</c>),
    /// <c>DALROFEN Dev</c> (dev → <c>promundev.ini</c>/<c>live/prodev.pf</c>).
    /// </para>
    /// <para>
    /// <b>Character</b>: <c>DALROFEN (Character)</c> (live → <c>dalrofen.ini</c>/<c>live/dalrofen.pf</c> plus
    /// <c>-p key.p</c>), <c>DALROFEN Dev (Character)</c> (dev → <c>promunchr.ini</c>/<c>live/prodev.pf</c>).
    /// </para>
    /// <para>
    /// All <c>.ini</c> and <c>.pf</c> files are passed as absolute paths under <c>SetupPath</c>.
    /// </para>
    /// </remarks>
    public List<ShortcutDefinition> PlanApplicationShortcuts(IconSource iconSource = IconSource.Published)
    {
        // Resolve the client icons once for all four shortcuts.
        var guiIcon = ResolveIcon(GuiIcon, iconSource);
        // Both icons may be null when no directory holds them. The shortcuts are still planned,
        // with IconPath left null.
        var characterIcon = ResolveIcon(CharacterIcon, iconSource);

        // Only the live shortcuts pass "-p key.p", and it stays relative, so it resolves against
        // ClientWorkDir. The .ini and .pf paths are absolute and quoted so that a SetupPath with
        // spaces stays one argument.
        return new List<ShortcutDefinition>
        {
            new("DALROFEN", ProwinPath,
                $"-ini \"{Setup("dalrofen.ini")}\" -pf \"{Live("dalrofen.pf")}\" -p key.p", ClientWorkDir,
                "Dalrofen (graphical client) — live", ShortcutKind.Application, GuiFolder,
                IconPath: guiIcon),
            // The character client: _progres.exe, NOT the GUI prowin32.
            new("DALROFEN (Character)", ProgresPath,
                $"-ini \"{Setup("dalrofen.ini")}\" -pf \"{Live("dalrofen.pf")}\" -p key.p", ClientWorkDir,
                "Dalrofen (character client) — live", ShortcutKind.Application, CharacterFolder,
                IconPath: characterIcon),
            new("DALROFEN Dev", ProwinPath,
                $"-ini \"{Setup("promundev.ini")}\" -pf \"{Live("prodev.pf")}\"", ClientWorkDir,
                "Dalrofen (graphical client) — development", ShortcutKind.Application, GuiFolder,
                IconPath: guiIcon),
            new("DALROFEN Dev (Character)", ProgresPath,
                $"-ini \"{Setup("promunchr.ini")}\" -pf \"{Live("prodev.pf")}\"", ClientWorkDir,
                "Dalrofen (character client) — development", ShortcutKind.Application, CharacterFolder,
                IconPath: characterIcon),
        };
    }

    /// <summary>
    /// The three database-management shortcuts (Start / Stop / Backup Dalrofen Databases).
    /// </summary>
    /// <remarks>
    /// <para>
    /// Each shortcut targets, in order of preference:
    /// </para>
    /// <list type="number">
    ///   <item>
    ///     <description>the script <c>&lt;SetupPath&gt;/live/{startall|shutall|online_backup}.bat</c>, when
    ///     <c>SetupPath</c> is set and the script exists;</description>
    ///   </item>
    ///   <item>
    ///     <description>the wrapper <c>&lt;exe folder&gt;/shortcuts/{start|stop|backup}.bat</c>, when it exists;</description>
    ///   </item>
    ///   <item>
    ///     <description>otherwise the executable itself with the matching command-line arguments.</description>
    ///   </item>
    /// </list>
    /// <para>
    /// All of them run from the executable's folder.
    /// </para>
    /// </remarks>
    public List<ShortcutDefinition> PlanDbaShortcuts(string exePath, Func<string, bool> wrapperExists)
    {
        // GetDirectoryName returns null for a root or null path. Falling back to "." keeps the
        // working directory and the wrapper path non-null, though then relative to the host's
        // current directory.
        var exeDir = Path.GetDirectoryName(exePath) ?? ".";

        ShortcutDefinition Build(string name, string legacyWrapper, string generatedScript,
            string args, string description)
        {
            // Priority 1: the script in setup/live, resolved against SetupPath.
            var live = Path.Combine(_env.SetupPath, "live", generatedScript);
            // The combined path is built before the guard. With a blank SetupPath it would be
            // relative to "live", so the guard stops a relative script path from being probed or
            // used as the target.
            if (!string.IsNullOrWhiteSpace(_env.SetupPath) && wrapperExists(live))
            {
                // The script sets up its own environment, so no arguments are passed.
                return new ShortcutDefinition(name, live, Arguments: "", WorkingDirectory: exeDir,
                    Description: description, Kind: ShortcutKind.Dba, SubFolder: DatabaseFolder);
            }

            var devWrapper = Path.Combine(exeDir, "shortcuts", legacyWrapper);
            // The wrapper and the bare executable share one probe, wrapperExists. A test stub
            // therefore controls all three outcomes per shortcut.
            if (!wrapperExists(devWrapper))
            {
                // No wrapper available — last-resort direct invocation of the executable.
                return new ShortcutDefinition(name, exePath, Arguments: args, WorkingDirectory: exeDir,
                    Description: description, Kind: ShortcutKind.Dba, SubFolder: DatabaseFolder);
            }
            // Like the setup script, the wrapper gets no arguments. Only the direct-executable
            // fallback passes the command-line verb.
            return new ShortcutDefinition(name, devWrapper, Arguments: "", WorkingDirectory: exeDir,
                Description: description, Kind: ShortcutKind.Dba, SubFolder: DatabaseFolder);
        }

        // Each row gives the name, the wrapper under exe-dir/shortcuts, the script under
        // setup/live, the direct-invocation arguments, and the description. The wrapper and script
        // names must match the files on disk exactly.
        return new List<ShortcutDefinition>
        {
            Build("Start Dalrofen Databases",  "start.bat",  "startall.bat",   "start --execute",
                "Start all Dalrofen database brokers"),
            Build("Stop Dalrofen Databases",   "stop.bat",   "shutall.bat",    "stop --execute",
                "Stop all Dalrofen database brokers"),
            Build("Backup Dalrofen Databases", "backup.bat", "online_backup.bat", "backup online --execute",
                "Online (hot) backup of all Dalrofen databases"),
        };
    }

    /// <summary>Combined deterministic plan (application shortcuts + DBA tools), default <see cref="IconSource.Published"/>.</summary>
    public List<ShortcutDefinition> PlanAll(string exePath, Func<string, bool> wrapperExists,
        IconSource iconSource = IconSource.Published)
    {
        // Order is fixed: the four application shortcuts come first in the order declared, then
        // Start, Stop and Backup. Callers and tests may rely on that order.
        var all = new List<ShortcutDefinition>();
        all.AddRange(PlanApplicationShortcuts(iconSource));
        all.AddRange(PlanDbaShortcuts(exePath, wrapperExists));
        return all;
    }

    /// <summary>Selects the preference order used by <see cref="ResolveIcon"/>.</summary>
    public enum IconSource
    {
        /// <summary>
        /// The explicit values keep stored or serialized settings stable if members are reordered.
        /// Site is not named in ResolveIcon's switch; it takes the default order, with the setup
        /// dir first.
        /// </summary>
        Published = 0,
        Site = 1,
        Shipped = 2,
    }
}
