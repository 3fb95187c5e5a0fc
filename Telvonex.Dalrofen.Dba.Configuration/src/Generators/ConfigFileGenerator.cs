using System.Text;
using Microsoft.Extensions.Logging;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;

namespace Telvonex.Dalrofen.Dba.Configuration.Generators;

/// <summary>
/// Generates Dalrofen runtime configuration files (.pf, .ini, startup scripts)
/// from the discovered topology and the JSON settings.
/// </summary>
public class ConfigFileGenerator
{
    private readonly ILogger<ConfigFileGenerator> _logger;
    private readonly DalrofenMasterConfig _config;
    private readonly DalrofenEnvironment _env;
    private readonly DatabaseCluster _cluster;
    private readonly bool _prod;
    private readonly CredentialResolver? _credentialResolver;
    private readonly string _toolCommand;

    public ConfigFileGenerator(
        ILogger<ConfigFileGenerator> logger,
        DalrofenMasterConfig config,
        DalrofenEnvironment env,
        DatabaseCluster cluster,
        bool prod = false,
        CredentialResolver? credentialResolver = null,
        string? toolExePath = null)
    {
        _logger = logger;
        _config = config;
        _env = env;
        _cluster = cluster;
        _prod = prod;
        _credentialResolver = credentialResolver;
        _toolCommand = ResolveToolCommand(toolExePath);
    }

    /// <summary>
    /// The command the generated wrapper .bat files run to reach the tool: "dalrofen-dba" when
    /// installed as a .NET global tool, or a quoted absolute path to the dalrofen-dba executable
    /// when one is given. The command is resolved once here and baked into the wrappers.
    /// </summary>
    public static string ResolveToolCommand(string? toolExePath)
        => string.IsNullOrWhiteSpace(toolExePath) ? "dalrofen-dba" : $"\"{toolExePath}\"";

    public string ToolCommand => _toolCommand;

    /// <summary>
    /// Resolves the DB credentials a site's generated files should write. Uses the credential
    /// resolver when one is given, otherwise the matching (or first) configured site.
    /// </summary>
    private (string user, string password) ResolveCredentials(string? siteId)
    {
        // A resolver, when given, fully replaces the configured sites; the site list is never
        // consulted then.
        if (_credentialResolver is not null) return _credentialResolver.Resolve(siteId);
        // A null siteId falls back to DefaultSite, and an unknown id falls back to the first
        // configured site.
        var site = _config.Sites.FirstOrDefault(s =>
                       string.Equals(s.Id, siteId ?? _config.DefaultSite, StringComparison.OrdinalIgnoreCase))
                   ?? _config.Sites.FirstOrDefault();
        // With no sites at all this yields user "user" and an empty password, so no -P switch gets
        // written.
        return (site?.DbUser ?? "user", site?.DbPassword ?? "");
    }

    /// <summary>
    /// Builds every generated file in memory without saving anything to disk.
    /// Returns the list of generated file names and contents.
    /// </summary>
    public List<(string Path, string Content)> GetPreview(string outputRoot = ".")
    {
        // The order and paths here must match GenerateAllAsync, so the preview shows exactly what
        // a real run writes.
        var results = new List<(string, string)>();
        string liveDir = Path.Combine(outputRoot, "setup", "live");
        string setupDir = Path.Combine(outputRoot, "setup");

        results.Add((Path.Combine(liveDir, "prodev.pf"), GenerateClientPf("prodev.pf")));
        results.Add((Path.Combine(liveDir, "_universal.pf"), GenerateUniversalPf("_universal.pf")));
        results.Add((Path.Combine(liveDir, "dalrofen.pf"), GenerateClientMinimalPf()));
        // PatchIniFile reads the existing INI from disk even in preview, so the preview can differ
        // from a run if those files change.
        results.Add((Path.Combine(setupDir, "dalrofen.ini"), PatchIniFile("dalrofen.ini")));
        results.Add((Path.Combine(setupDir, "promundev.ini"), PatchIniFile("promundev.ini")));
        results.Add((Path.Combine(setupDir, "promunchr.ini"), PatchIniFile("promunchr.ini")));
        results.Add((Path.Combine(liveDir, "startall.bat"), GenerateStartAllBat()));
        results.Add((Path.Combine(liveDir, "shutall.bat"), GenerateShutAllBat()));
        results.Add((Path.Combine(liveDir, "online_backup.bat"), GenerateOnlineBackupBat()));
        results.Add((Path.Combine(liveDir, "offline_backup.bat"), GenerateOfflineBackupBat()));

        // The "default" site is skipped because plain prodev.pf already covers it; the match is
        // case-sensitive, unlike credential lookup.
        foreach (var site in _config.Sites.Where(s => s.Id != "default"))
        {
            results.Add((Path.Combine(liveDir, $"prodev-{site.Id}.pf"), GenerateClientPf($"prodev-{site.Id}.pf", site)));
        }

        return results;
    }

    public async Task<GenerationResult> GenerateAllAsync(string outputRoot)
    {
        var result = new GenerationResult();
        string liveDir = Path.Combine(outputRoot, "setup", "live");
        string setupDir = Path.Combine(outputRoot, "setup");
        
        // Only setup/live is created explicitly; the INI files go to its parent setup, which
        // CreateDirectory also creates.
        Directory.CreateDirectory(liveDir);

        // 1. Write client profile PF files to setup/live/
        string clientPfContent = GenerateClientPf("prodev.pf");
        string clientPath = Path.Combine(liveDir, "prodev.pf");
        // Files are written one by one and any IO exception propagates, leaving earlier files
        // written and Success never set.
        await File.WriteAllTextAsync(clientPath, clientPfContent);
        result.FilesGenerated.Add(clientPath);

        string universalPfContent = GenerateUniversalPf("_universal.pf");
        string universalPath = Path.Combine(liveDir, "_universal.pf");
        await File.WriteAllTextAsync(universalPath, universalPfContent);
        result.FilesGenerated.Add(universalPath);

        string dalrofenPfContent = GenerateClientMinimalPf();
        string dalrofenPfPath = Path.Combine(liveDir, "dalrofen.pf");
        await File.WriteAllTextAsync(dalrofenPfPath, dalrofenPfContent);
        result.FilesGenerated.Add(dalrofenPfPath);

        // 2. Write master INI files to setup/ (not inside setup/config/)
        string iniContent = PatchIniFile("dalrofen.ini");
        string iniPath = Path.Combine(setupDir, "dalrofen.ini");
        await File.WriteAllTextAsync(iniPath, iniContent);
        result.FilesGenerated.Add(iniPath);

        string devIniContent = PatchIniFile("promundev.ini");
        string devIniPath = Path.Combine(setupDir, "promundev.ini");
        await File.WriteAllTextAsync(devIniPath, devIniContent);
        result.FilesGenerated.Add(devIniPath);

        string chrIniContent = PatchIniFile("promunchr.ini");
        string chrIniPath = Path.Combine(setupDir, "promunchr.ini");
        await File.WriteAllTextAsync(chrIniPath, chrIniContent);
        result.FilesGenerated.Add(chrIniPath);

        // 3. Write startup scripts
        string startAllContent = GenerateStartAllBat();
        string startAllPath = Path.Combine(liveDir, "startall.bat");
        await File.WriteAllTextAsync(startAllPath, startAllContent);
        result.FilesGenerated.Add(startAllPath);

        string shutAllContent = GenerateShutAllBat();
        string shutAllPath = Path.Combine(liveDir, "shutall.bat");
        await File.WriteAllTextAsync(shutAllPath, shutAllContent);
        result.FilesGenerated.Add(shutAllPath);

        string onlineBackupContent = GenerateOnlineBackupBat();
        string onlineBackupPath = Path.Combine(liveDir, "online_backup.bat");
        await File.WriteAllTextAsync(onlineBackupPath, onlineBackupContent);
        result.FilesGenerated.Add(onlineBackupPath);

        string offlineBackupContent = GenerateOfflineBackupBat();
        string offlineBackupPath = Path.Combine(liveDir, "offline_backup.bat");
        await File.WriteAllTextAsync(offlineBackupPath, offlineBackupContent);
        result.FilesGenerated.Add(offlineBackupPath);

        // 4. Generate site-specific PF files to setup/live/
        foreach (var site in _config.Sites.Where(s => s.Id != "default"))
        {
            string sitePfContent = GenerateClientPf($"prodev-{site.Id}.pf", site);
            string sitePfPath = Path.Combine(liveDir, $"prodev-{site.Id}.pf");
            await File.WriteAllTextAsync(sitePfPath, sitePfContent);
            result.FilesGenerated.Add(sitePfPath);
        }

        // Success is set only after every write has completed; Errors is never filled here.
        result.Success = true;
        return result;
    }

    /// <summary>
    /// Client-session sizing profile for the setup-live PF files. Broker/server settings
    /// (e.g. -n) are deliberately absent — they belong in the tool's JSON config, not in
    /// generator code.
    /// </summary>
    private sealed record ClientPfProfile(
        int SessionStack,
        int DirectorySize,
        int? LockTableEntries,
        int NumSep,
        bool IncludeConnections);

    /// <summary>
    /// The standard client profile omits -L and uses a large -D directory size.
    /// </summary>
    private static readonly ClientPfProfile ProdevProfile =
        new(SessionStack: 1000, DirectorySize: 500, LockTableEntries: null, NumSep: 44, IncludeConnections: true);

    /// <summary>
    /// Universal differs from prodev only by a smaller -D and an explicit -L 3000.
    /// </summary>
    private static readonly ClientPfProfile UniversalProfile =
        new(SessionStack: 1000, DirectorySize: 50, LockTableEntries: 3000, NumSep: 44, IncludeConnections: true);

    /// <summary>
    /// Minimal has no -db lines, so dalrofen.pf connects nothing and only sets session options;
    /// -numsep 32 differs from the other profiles' 44.
    /// </summary>
    private static readonly ClientPfProfile MinimalProfile =
        new(SessionStack: 20000, DirectorySize: 50, LockTableEntries: 20000, NumSep: 32, IncludeConnections: false);

    /// <summary>
    /// Generates the standard per-site client PF file.
    /// </summary>
    public string GenerateClientPf(string filename, SiteProfileConfig? site = null)
        => BuildClientPf(filename, ProdevProfile, site);

    /// <summary>
    /// Generates the universal client PF file (_universal.pf) shipped to setup/live/.
    /// </summary>
    public string GenerateUniversalPf(string filename = "_universal.pf", SiteProfileConfig? site = null)
        => BuildClientPf(filename, UniversalProfile, site);

    /// <summary>
    /// Generates a minimal client PF file (dalrofen.pf) for standard operation.
    /// </summary>
    public string GenerateClientMinimalPf()
        => BuildClientPf("dalrofen.pf", MinimalProfile, null);

    private string BuildClientPf(string filename, ClientPfProfile profile, SiteProfileConfig? site)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"# --- Client configuration: {filename} ---");
        // The timestamp makes each generation's output differ even when the inputs have not
        // changed.
        sb.AppendLine($"# Generated by dalrofen-dba on {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();

        sb.AppendLine("# --- Client Memory & Architecture ---");
        sb.AppendLine($"-s {profile.SessionStack}");
        sb.AppendLine("-e 200");
        // -L is written only when the profile sets a value; a null value leaves the client
        // default in force.
        if (profile.LockTableEntries is int lockTableEntries) sb.AppendLine($"-L {lockTableEntries}");
        sb.AppendLine($"-D {profile.DirectorySize}");
        sb.AppendLine("-h 10");
        sb.AppendLine();

        sb.AppendLine("# --- Regional Settings & Formatting ---");
        sb.AppendLine("-d dmy");
        sb.AppendLine("-yy 1950");
        sb.AppendLine("-l 256");
        sb.AppendLine("-cpinternal ISO8859-1");
        sb.AppendLine("-cpstream ISO8859-1");
        sb.AppendLine("-cpcoll Basic");
        sb.AppendLine("-cpcase Basic");
        sb.AppendLine($"-numsep {profile.NumSep}");
        sb.AppendLine("-numdec 46");

        if (profile.IncludeConnections)
        {
            sb.AppendLine();
            sb.AppendLine("# --- Database Connections ---");
            var (dbUser, dbPassword) = ResolveCredentials(site?.Id);
            // An empty cluster host falls back to this machine's best address, so the generated
            // files point locally.
            var host = string.IsNullOrWhiteSpace(_cluster.Host) ? MachineInfo.BestAddress : _cluster.Host;
            // In production no -U or -P is written, whatever the resolved credentials are.
            bool includePassword = !_prod; // prod must never get plaintext credentials in the file
            // Connections follow the cluster's startup order, so each -db line appears in the same
            // order the databases start.
            foreach (var db in _cluster.StartupOrder())
            {
                // A site's port override wins per database name; databases without an override
                // keep their 4GL port.
                int port = site?.PortOverrides?.GetValueOrDefault(db.Name) ?? db.FourGLPort;
                sb.Append($"-db {db.Name} -H {host} -S {port} -N TCP");
                // -P is emitted only together with a non-blank user; a password without a user is
                // dropped.
                if (includePassword && !string.IsNullOrWhiteSpace(dbUser))
                {
                    sb.Append($" -U \"{dbUser}\"");
                    if (!string.IsNullOrWhiteSpace(dbPassword)) sb.Append($" -P \"{dbPassword}\"");
                }
                sb.AppendLine();
            }
        }

        sb.AppendLine();
        // With no DLC path the -T temp directory falls back to a fixed default; a trailing
        // backslash is trimmed first.
        sb.AppendLine($"-T {_env.DlcPath?.TrimEnd('\\') ?? @"c:\progress"}");

        return sb.ToString();
    }

    public string GenerateStartAllBat()
        => BuildWrapper("Dalrofen Databases - Start All", "start --execute");

    public string GenerateShutAllBat()
        => BuildWrapper("Dalrofen Databases - Shut All", "stop --execute");

    public string GenerateOnlineBackupBat()
        => BuildWrapper("Dalrofen Databases - Online Backup", "backup online --execute");

    public string GenerateOfflineBackupBat()
        => BuildWrapper("Dalrofen Databases - Offline Backup", "backup offline --execute");

    /// <summary>
    /// The per-site scripts (setup/live/) are deliberately THIN wrappers around dalrofen-dba. They
    /// carry NO broker tuning of their own — all cluster/tool-specific behaviour lives in the
    /// tool's JSON config; these .bat files only run the tool against it.
    ///
    /// The tool is always invoked with --log-file pointing at the state logs directory, so its
    /// output is always written to a log file.
    /// </summary>
    private string BuildWrapper(string title, string arguments)
    {
        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine($":: Generated by dalrofen-dba setup generate on {DateTime.Now:yyyy-MM-dd HH:mm:ss} — thin wrapper, no broker tuning here.");
        // Split(' ')[0] takes the first word of the arguments, e.g. "backup online --execute"
        // gives "backup".
        sb.AppendLine($":: Sizing lives in the tool config; audit it first with: dalrofen-dba {arguments.Split(' ')[0]} (dry-run preview).");
        sb.AppendLine($"title {title}");
        // The logs directory is resolved when the wrapper is generated, not when it runs, so it is
        // fixed into the .bat text.
        sb.AppendLine($"{_toolCommand} {arguments} --log-file \"{Core.SiteStatePaths.LogsDir()}\"");
        sb.AppendLine("echo.");
        // pause keeps the console window open so the result can be read when the script is started
        // by double-click.
        sb.AppendLine("pause");
        return sb.ToString();
    }

    /// <summary>
    /// Returns the value of the first "key=" line in an INI file's content, or null when absent.
    /// </summary>
    private static string? ExtractIniValue(string content, string key)
    {
        // Splitting on '\n' still handles CRLF content because Trim removes the trailing '\r'.
        foreach (var line in content.Split('\n'))
        {
            var trimmed = line.Trim();
            // Only the first matching key counts, in any section; "DLC=" does not match a "DLCX="
            // line because the '=' is part of the prefix.
            if (trimmed.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                return trimmed.Substring(key.Length + 1).Trim();
        }

        return null;
    }

    public string PatchIniFile(string filename)
    {
        // With no setup path, or no existing file, a full default INI is built, which throws if
        // DLC is unresolved.
        if (string.IsNullOrWhiteSpace(_env.SetupPath))
            return BuildDefaultIniFile(filename);

        string setupPath = Path.Combine(_env.SetupPath, filename);
        
        if (!File.Exists(setupPath))
        {
            return BuildDefaultIniFile(filename);
        }

        string iniContent = File.ReadAllText(setupPath);

        // Patching DLC paths: replace the existing DLC value with the target one. Compare
        // case-insensitively (Windows paths), so case-only differences are not rewritten.
        var existingDlcMatch = ExtractIniValue(iniContent, "DLC");
        var targetDlc = _env.DlcPath?.TrimEnd('\\');
        if (!string.IsNullOrWhiteSpace(existingDlcMatch) && !string.IsNullOrWhiteSpace(targetDlc)
            && !string.Equals(existingDlcMatch, targetDlc, StringComparison.OrdinalIgnoreCase))
        {
            // This replaces every occurrence of the old DLC text in the file, including inside
            // PROPATH and other sections, not only the DLC= line.
            iniContent = iniContent.Replace(existingDlcMatch!, targetDlc, StringComparison.OrdinalIgnoreCase);
        }

        return iniContent;
    }

    public string BuildDefaultIniFile(string filename)
    {
        var sb = new StringBuilder();
        sb.AppendLine("[Startup]");
        sb.AppendLine("V6Display=no");
        sb.AppendLine("DefaultFont=MS Sans Serif, size=8");
        sb.AppendLine("DefaultFixedFont=Courier New, size=8");
        
        // Without a DBA path the application folders are omitted and PROPATH holds only DLC
        // entries.
        string? dbaPath = _env.DbaPath;

        var pathDirs = new List<string>();
        string[] serverAppFolders = new[] { "dalrofen", "vc", "mun", "mh", "lr", "isc", "igl", "hrs", "far", "csh", "crd", "cr" };
        if (!string.IsNullOrWhiteSpace(dbaPath))
        {
            // Each application contributes gui, bl and chr in that order; PROPATH order decides
            // which copy of a procedure is found first.
            foreach (var app in serverAppFolders)
            {
                pathDirs.Add(Path.Combine(dbaPath, app, "gui"));
                pathDirs.Add(Path.Combine(dbaPath, app, "bl"));
                pathDirs.Add(Path.Combine(dbaPath, app, "chr"));
            }
            pathDirs.Add(Path.Combine(dbaPath, "cem", "gui"));
            pathDirs.Add(Path.Combine(dbaPath, "cem", "chr"));
            pathDirs.Add(Path.Combine(dbaPath, "cem", "bl"));
            pathDirs.Add(Path.Combine(dbaPath, "gui", "images", "gwe"));
            pathDirs.Add(Path.Combine(dbaPath, "gui", "images"));
            pathDirs.Add(Path.Combine(dbaPath, "gui", "template"));
            pathDirs.Add(Path.Combine(dbaPath, "gui", "fonts"));
            // The results folder is taken from DalrofenRoot rather than the DBA path.
            pathDirs.Add(Path.Combine(_env.DalrofenRoot, "results"));
            pathDirs.Add(Path.Combine(dbaPath, "gui", "icons"));
            pathDirs.Add(Path.Combine(dbaPath, "gui", "wrx"));
            pathDirs.Add(Path.Combine(dbaPath, "gui", "ocx"));
            pathDirs.Add(Path.Combine(dbaPath, "gui", "dll"));
            pathDirs.Add(Path.Combine(dbaPath, "objgui"));
            pathDirs.Add(Path.Combine(dbaPath, "objchr"));
        }

        string? dlc = _env.DlcPath?.TrimEnd('\\');
        // DLC is mandatory here because every PROPATH tail entry and the JAVA section are built
        // from it.
        if (string.IsNullOrWhiteSpace(dlc))
            throw new InvalidOperationException(
                $"OpenEdge DLC is not resolved, so {filename} cannot be generated. Run 'dalrofen-dba discover' (or set environment.dlcPath) first.");

        // Tool procedure libraries live under <DLC>\gui.
        foreach (var tool in new[] {
            "adecomm.pl", "adecomp.pl", "adedesk.pl", "adedict.pl", "adeedit.pl",
            "adeicon.pl", "aderes.pl", "adeshar.pl", "adeuib.pl", "adeweb.pl", "adexml.pl",
            "prodict.pl", "protools.pl" })
        {
            pathDirs.Add(Path.Combine(dlc, "gui", tool));
        }
        pathDirs.Add(Path.Combine(dlc, "gui"));

        pathDirs.Add(dlc);
        pathDirs.Add(Path.Combine(dlc, "bin"));
        
        // PROPATH entries are comma-separated; a comma inside any path would split that entry.
        string propathValue = string.Join(",", pathDirs);

        sb.AppendLine($"DLC={dlc}");
        sb.AppendLine("Use-3D-Size=Yes");
        sb.AppendLine($"PROPATH={propathValue}");
        sb.AppendLine("UseSourceEditor=yes");
        sb.AppendLine();
        sb.AppendLine("[Colors]");
        sb.AppendLine("color0=0,0,0");
        sb.AppendLine("color1=0,0,128");
        sb.AppendLine("color2=0,128,0");
        sb.AppendLine("color3=0,128,128");
        sb.AppendLine("color4=128,0,0");
        sb.AppendLine("color5=128,0,128");
        sb.AppendLine("color6=128,128,0");
        sb.AppendLine("color7=128,128,128");
        sb.AppendLine("color8=192,192,192");
        sb.AppendLine("color9=0,0,255");
        sb.AppendLine("color10=0,255,0");
        sb.AppendLine("color11=0,255,255");
        sb.AppendLine("color12=255,0,0");
        sb.AppendLine("color13=255,0,255");
        sb.AppendLine("color14=255,255,0");
        sb.AppendLine("color15=255,255,255");
        sb.AppendLine("NORMAL=0,15");
        sb.AppendLine("INPUT=15,0");
        sb.AppendLine("MESSAGES=15,1");
        sb.AppendLine();
        sb.AppendLine("[fonts]");
        sb.AppendLine("font0=Courier New, size=8");
        sb.AppendLine("font1=MS Sans Serif, size=8");
        sb.AppendLine("font2=Courier New, size=8");
        sb.AppendLine("font3=Courier New, size=8");
        sb.AppendLine("font4=MS Sans Serif, size=8");
        sb.AppendLine("font5=MS Sans Serif, size=10");
        sb.AppendLine("font6=MS Sans Serif, size=8, bold");
        sb.AppendLine("font7=MS Sans Serif, size=8");
        sb.AppendLine();
        sb.AppendLine("[WinChar Startup]");
        sb.AppendLine("SysCheckmark=251");
        sb.AppendLine($"DLC={dlc}");
        // The character-mode PROPATH adds the current directory first and DLC\tty last around the
        // shared list.
        sb.AppendLine($"PROPATH=.,{propathValue},{Path.Combine(dlc, "tty")}");
        sb.AppendLine();
        sb.AppendLine("[WinChar Colors]");
        sb.AppendLine("color0=WHITE/BLUE          \"NORMAL\"");
        sb.AppendLine("color1=BLACK/GRAY          \"INPUT, UNDERLINE\"");
        sb.AppendLine("color2=BLACK/GRAY          \"MESSAGES, REVERSE\"");
        sb.AppendLine("color3=BLUE/WHITE          \"HIGHLITE, HELP\"");
        sb.AppendLine("color4=BLINK-RED/WHITE     \"URGENT\"");
        sb.AppendLine();
        sb.AppendLine("[JAVA]");
        sb.AppendLine($"JDKHOME={dlc}\\jdk");
        sb.AppendLine($"JREHOME={dlc}\\jre");
        sb.AppendLine("JVMEXE=java");
        sb.AppendLine();
        sb.AppendLine("[Proedit]");
        sb.AppendLine("SaveSettings=yes");
        sb.AppendLine("ExitWarning=yes");
        sb.AppendLine("AutoCleanup=yes");
        sb.AppendLine();
        sb.AppendLine("[ADM]");
        sb.AppendLine("Color3DFace=16");
        sb.AppendLine("Color3DHighLight=17");
        sb.AppendLine("Color3DShadow=18");

        return sb.ToString();
    }
}
