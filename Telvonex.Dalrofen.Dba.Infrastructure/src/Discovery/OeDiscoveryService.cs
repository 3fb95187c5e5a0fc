/*
 * Collects candidate OpenEdge install folders from the registry (Windows only), the DLC
 * environment variable and a fixed path list, keeping only those OePathValidator accepts. Each
 * candidate then gets its version read, and Rank orders them so the first becomes the best
 * candidate. Only fixed-list paths are checked against earlier candidates for duplicates, so the
 * same folder can appear twice from the registry or environment. InventoryBinaries reports
 * separately which tools exist under a given install, and the result types expose the best DLC and
 * its bin folder.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Discovery;

public class OeDiscoveryService
{
    private readonly ILogger<OeDiscoveryService> _logger;

    public OeDiscoveryService(ILogger<OeDiscoveryService> logger) => _logger = logger;

    public Task<OeDiscoveryResult> DiscoverAsync()
    {
        var candidates = new List<OeDiscoveryCandidate>();

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            foreach (var c in ProbeRegistry())
            {
                candidates.Add(c);
            }
        }
        else
        {
            _logger.LogDebug("Skipping registry probe — not on Windows");
        }

        var dlc = Environment.GetEnvironmentVariable("DLC");
        if (!string.IsNullOrWhiteSpace(dlc) && IsValidOeInstall(dlc))
        {
            candidates.Add(new OeDiscoveryCandidate
            {
                DlcPath = dlc, Source = DiscoverySource.EnvironmentVariable, SourceDetail = "%DLC% environment variable"
            });
        }

        foreach (var path in WellKnownPaths)
        {
            // Duplicate check is case-insensitive against registry and DLC hits already collected,
            // so a well-known path found earlier keeps its higher-priority source.
            if (IsValidOeInstall(path) &&
                !candidates.Exists(c => string.Equals(c.DlcPath, path, StringComparison.OrdinalIgnoreCase)))
            {
                candidates.Add(new OeDiscoveryCandidate
                {
                    DlcPath = path, Source = DiscoverySource.WellKnownPath, SourceDetail = $"Well-known path: {path}"
                });
            }
        }

        // Versions must be filled in before ranking, since Rank sorts on them first.
        foreach (var c in candidates) c.Version = ReadVersion(c.DlcPath);

        candidates = Rank(candidates);
        var best = candidates.Count > 0 ? candidates[0] : null;

        return Task.FromResult(new OeDiscoveryResult
        {
            Candidates = candidates, BestCandidate = best, Found = best != null
        });
    }

    /// <summary>
    /// Sorts by VersionRank, then the Source enum's numeric value, then path case-insensitively;
    /// e.g. a well-known path reporting "10.2B" comes before a registry path reporting "11.7", and
    /// the path tie-break makes the order independent of collection order.
    /// </summary>
    public static List<OeDiscoveryCandidate> Rank(IEnumerable<OeDiscoveryCandidate> candidates) =>
        candidates
            .OrderBy(c => VersionRank(c.Version))
            .ThenBy(c => (int)c.Source)
            .ThenBy(c => c.DlcPath, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Substring match: "10.2B" and "10.2A" both give 0, any other text 1, and null or blank 2, so
    /// unknown versions sort last.
    /// </summary>
    private static int VersionRank(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return 2;
        return version.Contains("10.2", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
    }

    public static bool IsValidOeInstall(string dlcPath) => OePathValidator.IsValidOeInstall(dlcPath);

    public static string ReadVersion(string dlcPath) => OePathValidator.ReadVersion(dlcPath);

    /// <summary>
    /// Checks only whether files exist; nothing is run and dlcPath itself is not validated here.
    /// </summary>
    public static IReadOnlyList<BinaryCheck> InventoryBinaries(string dlcPath)
    {
        var bin = Path.Combine(dlcPath, "bin");
        var prodictDir = Path.Combine(dlcPath, "prodict");

        // A tool may ship as the real binary (`<name>.exe`) or as a `.bat`
        // wrapper; either one means the tool is present and runnable.
        bool Tool(string baseName) =>
            File.Exists(Path.Combine(bin, baseName + ".exe")) ||
            File.Exists(Path.Combine(bin, baseName + ".bat"));

        // A prodict program counts as present if it exists under prodict\,
        // or if the prodict.pl library exists under gui\ or tty\.
        bool ProdProgram(string name) =>
            File.Exists(Path.Combine(prodictDir, name)) ||
            File.Exists(Path.Combine(dlcPath, "gui", "prodict.pl")) ||
            File.Exists(Path.Combine(dlcPath, "tty", "prodict.pl"));

        return new[]
        {
            new BinaryCheck("_mprosrv", Tool("_mprosrv")),
            new BinaryCheck("_mprshut", Tool("_mprshut")),
            new BinaryCheck("proutil", Tool("proutil")),
            new BinaryCheck("probkup", Tool("probkup")),
            new BinaryCheck("prorest", Tool("prorest")),
            new BinaryCheck("prostrct", Tool("prostrct")),
            new BinaryCheck("rfutil", Tool("rfutil")),
            new BinaryCheck("prowin32.exe (graphical client)", Tool("prowin32")),
            new BinaryCheck("_progres.exe (character client)", Tool("_progres")),
            new BinaryCheck("prodict schema tools (load_df/dump_df)", ProdProgram("load_df.p") && ProdProgram("dump_df.p"))
        };
    }

    /// <summary>
    /// Reads each probe's value under HKLM in array order; the key handle is disposed by using, and
    /// any exception skips only that probe.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private List<OeDiscoveryCandidate> ProbeRegistry()
    {
        var found = new List<OeDiscoveryCandidate>();
        foreach (var (subKey, valueName) in RegistryProbes)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subKey);
                if (key is null) continue;
                var value = key.GetValue(valueName) as string;
                if (!string.IsNullOrWhiteSpace(value) && IsValidOeInstall(value))
                {
                    found.Add(new OeDiscoveryCandidate
                    {
                        DlcPath = value,
                        Source = DiscoverySource.Registry,
                        SourceDetail = $@"HKLM\{subKey}\{valueName}"
                    });
                }
            }
            catch
            {
                // Registry access denied or key missing - skip silently
            }
        }

        return found;
    }

    /// <summary>
    /// Order here does not affect the final ranking, because Rank breaks every remaining tie by
    /// path.
    /// </summary>
    private static readonly string[] WellKnownPaths =
    [
        @"C:\Progress\OpenEdge",
        @"C:\Progress10\OpenEdge10",
        @"C:\Progress10.2B\OpenEdge",
        @"C:\Progress10_2B\OpenEdge",
        @"C:\OpenEdge",
        @"C:\OpenEdge10",
        @"C:\Program Files\Progress\OpenEdge",
        @"D:\Progress\OpenEdge",
        @"D:\Progress10\OpenEdge10"
    ];

    /// <summary>
    /// WOW6432Node entries read the 32-bit registry view, so a 32-bit install registered there is
    /// found from a 64-bit process.
    /// </summary>
    private static readonly (string SubKey, string ValueName)[] RegistryProbes =
    [
        (@"SOFTWARE\PSC\PROGRESS\10.2B", "DLC"),
        (@"SOFTWARE\PSC\PROGRESS", "DLC"),
        (@"SOFTWARE\Progress\OpenEdge", "InstallDir"),
        (@"SOFTWARE\WOW6432Node\PSC\PROGRESS\10.2B", "DLC"),
        (@"SOFTWARE\WOW6432Node\Progress\OpenEdge", "InstallDir")
    ];

    public sealed record BinaryCheck(string Name, bool Present);
}

/// <summary>
/// Version stays null until DiscoverAsync fills it from ReadVersion.
/// </summary>
public class OeDiscoveryCandidate
{
    public string DlcPath { get; set; } = string.Empty;
    public DiscoverySource Source { get; set; }
    public string SourceDetail { get; set; } = string.Empty;
    public string? Version { get; set; }

    public override string ToString() => $@"{DlcPath} [{Source}] via {SourceDetail}";
}

public class OeDiscoveryResult
{
    public bool Found { get; set; }
    public List<OeDiscoveryCandidate> Candidates { get; set; } = [];
    public OeDiscoveryCandidate? BestCandidate { get; set; }
    /// <summary>
    /// Both derived paths are empty when nothing was found, so callers get "" rather than a bare
    /// "bin".
    /// </summary>
    public string BestDlcPath => BestCandidate?.DlcPath ?? string.Empty;
    public string BestBinPath => string.IsNullOrWhiteSpace(BestDlcPath) ? string.Empty : Path.Combine(BestDlcPath, "bin");
}
