using System.IO.Compression;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Backup;

/// <summary>
/// Backs up the site's own configuration and state — the files this program reads and writes,
/// not the databases: the base config, the local overlay, the development profiles and the
/// setup files that <c>generate</c> writes — into one zip.
/// </summary>
public class ConfigBackupService
{
    /// <summary>The .ini files <c>generate</c> patches in the setup folder.</summary>
    private static readonly string[] SetupIniFiles = ["dalrofen.ini", "promundev.ini", "promunchr.ini"];

    private readonly ConfigManager _configManager;
    private readonly DalrofenEnvironment _env;

    public ConfigBackupService(ConfigManager configManager, DalrofenEnvironment env)
    {
        _configManager = configManager;
        _env = env;
    }

    /// <summary>
    /// Every file that belongs in a config backup, as (name inside the zip, path on disk).
    /// Files that do not exist are listed too; the caller filters them.
    /// </summary>
    public IReadOnlyList<(string, string)> CollectConfigFiles()
    {
        var baseConfig = _configManager.LoadedFrom ?? _configManager.DefaultConfigPath
                         ?? Path.Combine(AppContext.BaseDirectory, "config", "appsettings.json");
        var files = new List<(string, string)>
        {
            ("config/appsettings.json", baseConfig),
            ("config/appsettings.local.json", Path.Combine(Path.GetDirectoryName(baseConfig) ?? ".", "appsettings.local.json")),
            ("state/appsettings.local.json", SiteStatePaths.LocalOverlayPath()),
            ("state/profiles.json", SiteStatePaths.ProfilesPath()),
        };

        if (!string.IsNullOrWhiteSpace(_env.DalrofenRoot))
        {
            files.AddRange(SetupIniFiles.Select(f => ("setup/" + f, Path.Combine(_env.SetupPath, f))));
            var live = Path.Combine(_env.SetupPath, "live");
            if (Directory.Exists(live))
            {
                files.AddRange(Directory.GetFiles(live)
                    .Where(f => f.EndsWith(".pf", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".bat", StringComparison.OrdinalIgnoreCase))
                    .Order(StringComparer.OrdinalIgnoreCase)
                    .Select(f => ("setup/live/" + Path.GetFileName(f), f)));
            }
        }

        // The overlay beside the base config and the site one can be the same file.
        return files.DistinctBy(f => Path.GetFullPath(f.Item2), StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The files a backup would take now, as (name inside the zip, size in bytes).</summary>
    public IReadOnlyList<(string, long)> Preview() =>
        CollectConfigFiles().Where(f => File.Exists(f.Item2)).Select(f => (f.Item1, new FileInfo(f.Item2).Length)).ToList();

    /// <summary>
    /// Writes the existing config files into <c>dalrofen-config_yyyyMMdd_HHmmss.zip</c> in
    /// <paramref name="outDir"/>, or in the backup path when none is given.
    /// </summary>
    /// <returns>The zip's full path.</returns>
    public Task<string> BackupToZipAsync(string? outDir) => Task.Run(() =>
    {
        var dir = outDir ?? _env.BackupPath;
        Directory.CreateDirectory(dir);
        var zipPath = Path.GetFullPath(Path.Combine(dir, $"dalrofen-config_{DateTime.Now:yyyyMMdd_HHmmss}.zip"));
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var (name, path) in CollectConfigFiles().Where(f => File.Exists(f.Item2)))
            zip.CreateEntryFromFile(path, name);
        return zipPath;
    });
}
