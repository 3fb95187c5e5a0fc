namespace Telvonex.Dalrofen.Dba.Core.Models;

/// <summary>
/// Describes where OpenEdge and the Dalrofen site live on the machine.
/// </summary>
public class DalrofenEnvironment
{
    /// <summary>
    /// Null until WorkRoot is assigned; whitespace-only values are treated as unset, so the getter
    /// falls back to the derived locations.
    /// </summary>
    private string? _workRoot;

    /// <summary>Full path to the OpenEdge binaries directory.</summary>
    public string BinPath => Path.Combine(DlcPath, "bin");

    /// <summary>Full path to the Dalrofen DBA directory (../dba).</summary>
    public string DbaPath => Path.Combine(DalrofenRoot, "dba");

    /// <summary>Full path to the Dalrofen setup directory (../setup).</summary>
    public string SetupPath => Path.Combine(DalrofenRoot, "setup");

    /// <summary>Full path to the compiled PL directory.</summary>
    public string CompiledPath => Path.Combine(DalrofenRoot, "compiled");

    /// <summary>
    /// Directory where this tool writes its own work files.
    ///
    /// When not set explicitly, this is a "configs" folder inside the Dalrofen root if the
    /// root is known, and %LOCALAPPDATA%\Telvonex.Dalrofen.Dba otherwise.
    /// </summary>
    public string WorkRoot
    {
        get
        {
            // An explicit value always wins, even when DalrofenRoot is also set.
            if (!string.IsNullOrWhiteSpace(_workRoot)) return _workRoot;

            // Next to the site when the root is known — keeps a site self‑contained.
            if (!string.IsNullOrWhiteSpace(DalrofenRoot))
                return Path.Combine(DalrofenRoot, "configs");

            // With no Dalrofen root the folder is per-user, so two accounts on one machine get
            // separate work folders.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Telvonex.Dalrofen.Dba");
        }
        // Assigning null or whitespace restores the derived default instead of storing an empty
        // path.
        set => _workRoot = value;
    }

    /// <summary>Path to a named work subfolder inside WorkRoot, created on demand.</summary>
    public string WorkDir(string name)
    {
        // Creates the folder on every call; CreateDirectory does nothing if it already exists, so
        // repeated calls are harmless.
        var path = Path.Combine(WorkRoot, name);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Where the OpenEdge DLC location came from (see DalrofenDiscoveryService.DiscoverAsync).
    /// </summary>
    public DiscoverySource DlcDiscoverySource { get; set; }

    /// <summary>Where the Dalrofen root came from (see DalrofenDiscoveryService.DiscoverAsync).</summary>
    public DiscoverySource DalrofenRootDiscoverySource { get; set; }

    /// <summary>True when all required paths are set.</summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(DlcPath) &&
        !string.IsNullOrWhiteSpace(DalrofenRoot) &&
        !string.IsNullOrWhiteSpace(DbDataPath);

    /// <summary>Returns validation messages describing any problems.</summary>
    public List<string> Validate()
    {
        var errors = new List<string>();

        // The executable check runs only when DlcPath is non-blank; a blank DlcPath would
        // otherwise probe a path relative to the current directory.
        if (string.IsNullOrWhiteSpace(DlcPath))
            errors.Add("OpenEdge DLC path is not set.");
        else if (!File.Exists(Path.Combine(BinPath, "_mprosrv.exe")))
            errors.Add($"_mprosrv.exe not found at {BinPath}. Is OpenEdge installed correctly?");

        // Either marker file is enough to accept the root; a site needs only one of dalrofen.ini
        // under setup or .openedge.json at the root.
        if (string.IsNullOrWhiteSpace(DalrofenRoot))
            errors.Add("Dalrofen root path is not set.");
        else if (!File.Exists(Path.Combine(SetupPath, "dalrofen.ini"))
                 && !File.Exists(Path.Combine(DalrofenRoot, ".openedge.json")))
            errors.Add($"Dalrofen root not recognized — no dalrofen.ini or .openedge.json found at {DalrofenRoot}.");

        // Only checked for being set, not for existing on disk, so Validate can pass before the
        // data folder is created.
        if (string.IsNullOrWhiteSpace(DbDataPath))
            errors.Add("Database data path is not set.");

        // Empty list means every check passed; unlike IsValid, this also touches the file system.
        return errors;
    }

    /// <summary>OpenEdge installation directory (DLC).</summary>
    public string DlcPath { get; set; } = string.Empty;

    /// <summary>Root directory of the Dalrofen site.</summary>
    public string DalrofenRoot { get; set; } = string.Empty;

    /// <summary>Directory holding the database files.</summary>
    public string DbDataPath { get; set; } = string.Empty;

    /// <summary>Directory where backups are written.</summary>
    public string BackupPath { get; set; } = string.Empty;
}
