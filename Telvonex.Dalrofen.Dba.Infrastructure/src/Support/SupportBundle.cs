using System.IO.Compression;
using System.Text;
using Telvonex.Dalrofen.Dba.Core;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Support;

/// <summary>One entry in the bundle, and whether its contents were included.</summary>
public sealed record BundleItem(string Name, string Note, bool Included);

/// <summary>The bundle that was written.</summary>
public sealed record SupportBundleResult(string Path, string Reference, IReadOnlyList<BundleItem> Items)
{
    /// <summary>How many entries were included rather than skipped.</summary>
    public int IncludedCount => Items.Count(i => i.Included);
}

/// <summary>
/// Packages what a single installation needs an engineer to ask for
/// into one zip — and keeps credentials out of it.
///
/// Every piece of text is passed through
/// <see cref="SecretRedactor.Redact"/> on the way in. Files that hold
/// secrets are <i>not</i> included at all.
/// </summary>
public sealed class SupportBundleBuilder
{
    /// <summary>
    /// 256 KiB, the largest slice of each database log that is read or bundled.
    /// </summary>
    private const int BrokerLogTailBytes = 256 * 1024;
    private static readonly TimeSpan RunLogWindow = TimeSpan.FromDays(7);

    private readonly ZipArchive _zip;
    private readonly List<BundleItem> _items = [];

    private SupportBundleBuilder(ZipArchive zip) => _zip = zip;

    /// <summary>
    /// Writes the bundle to <paramref name="destinationDir"/> and
    /// returns what went into it.
    /// </summary>
    /// <param name="host">The machine's name, used in the reference and manifest.</param>
    /// <param name="summary">The existing per-phase outcome report.</param>
    /// <param name="overviewJson">The machine-readable read-out.</param>
    /// <param name="brokerLogPaths">Newest first.</param>
    /// <param name="configPaths">Whatever configuration files apply on this edition.</param>
    /// <param name="runLogDir">The unattended-run logs on this host.</param>
    /// <param name="scheduledTasks">What <c>schtasks</c> reports, already redacted by the caller.</param>
    public static SupportBundleResult Create(
        string destinationDir,
        string host,
        DateTime nowLocal,
        string toolVersion,
        string summary,
        string overviewJson,
        IEnumerable<string> brokerLogPaths,
        IEnumerable<string> configPaths,
        string runLogDir,
        string? scheduledTasks)
    {
        Directory.CreateDirectory(destinationDir);

        var stamp = nowLocal.ToString("yyyyMMdd-HHmmss");
        // The reference ties the bundle to its host and second of collection, e.g.
        // "HOST-20240101-120000".
        var reference = host + "-" + stamp;
        var path = Path.Combine(destinationDir, $"dalrofen-support-{stamp}.zip");

        // FileMode.Create overwrites a bundle made into the same folder in the same second.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);

        var builder = new SupportBundleBuilder(zip);

        builder.AddText("summary.txt", summary, "What the tool sees right now");
        builder.AddText("system-overview.json", overviewJson, "The same detail, machine-readable");

        foreach (var log in brokerLogPaths)
        {
            builder.AddTail(Path.Combine("database-logs", Path.GetFileName(log)), log, "Database log (end of file)");
        }

        foreach (var config in configPaths)
        {
            builder.AddFile(Path.Combine("configuration", Path.GetFileName(config)), config, "Configuration");
        }

        builder.AddRunLogs(runLogDir, nowLocal);

        if (scheduledTasks is not null)
        {
            builder.AddText("scheduled-jobs.txt", scheduledTasks, "Backup and upkeep jobs");
        }

        // The manifest is built after every other entry so its list reflects what really went in.
        builder.AddText("manifest.txt", builder.BuildManifest(host, nowLocal, toolVersion, reference), "This list", track: false);

        return new SupportBundleResult(path, reference, builder._items);
    }

    /// <summary>
    /// Text the tool generated, already safe to include.
    /// </summary>
    /// <remarks>
    /// The manifest is the one entry that is not tracked: it is added
    /// last, listing what made it in and what did not.
    /// </remarks>
    private void AddText(string name, string content, string note, bool track = true)
    {
        Write(name, SecretRedactor.Redact(content));
        if (track)
        {
            _items.Add(new BundleItem(name, note, Included: true));
        }
    }

    /// <summary>Includes a configuration file. Secret files are skipped by name.</summary>
    private void AddFile(string name, string sourcePath, string note)
    {
        if (SecretRedactor.IsSecretFile(sourcePath))
        {
            _items.Add(new BundleItem(name, "excluded — holds credentials", Included: false));
            return;
        }

        if (!File.Exists(sourcePath))
        {
            _items.Add(new BundleItem(name, "not present on this host", Included: false));
            return;
        }

        try
        {
            Write(name, SecretRedactor.Redact(File.ReadAllText(sourcePath)));
            _items.Add(new BundleItem(name, note, Included: true));
        }
        catch (Exception ex)
        {
            _items.Add(new BundleItem(name, $"could not be read ({ex.Message})", Included: false));
        }
    }

    /// <summary>
    /// Includes only the end of a file that can grow very large.
    ///
    /// Reading it whole would mean holding the entire thing in memory.
    /// </summary>
    private void AddTail(string name, string sourcePath, string note)
    {
        if (!File.Exists(sourcePath))
        {
            _items.Add(new BundleItem(name, "not present on this host", Included: false));
            return;
        }

        try
        {
            // Shared with the database engine itself, which keeps the
            // file open while it is still being added to.
            using var fs = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // For a 100 KB log keep is the whole file; for a 1 MB log it is the last 262,144
            // bytes.
            var keep = (int)Math.Min(fs.Length, BrokerLogTailBytes);
            // Seeking back from the end reads only the tail, never the whole file.
            fs.Seek(-keep, SeekOrigin.End);

            var buffer = new byte[keep];
            fs.ReadExactly(buffer, 0, keep);
            // The cut may fall inside a multi-byte character; UTF-8 decoding substitutes a
            // replacement character instead of failing.
            var tail = Encoding.UTF8.GetString(buffer);

            // Cut at a line boundary so the first entry is not a fragment.
            var firstNewline = tail.IndexOf('\n');
            // The first line is dropped only when the file was cut, since otherwise it begins at a
            // real line start.
            if (firstNewline >= 0 && fs.Length > keep)
            {
                tail = tail[(firstNewline + 1)..];
            }

            // Total size is whole KiB by integer division, e.g. 1,500,000 bytes shows as "1,464 KB
            // total".
            var header = fs.Length > keep
                ? $"[... earlier entries omitted — {fs.Length / 1024:N0} KB total ...]{Environment.NewLine}"
                : "";

            Write(name, header + SecretRedactor.Redact(tail));
            _items.Add(new BundleItem(name, note, Included: true));
        }
        catch (Exception ex)
        {
            _items.Add(new BundleItem(name, $"could not be read ({ex.Message})", Included: false));
        }
    }

    /// <summary>
    /// This host's own run logs from the last week, newest first.
    /// </summary>
    private void AddRunLogs(string runLogDir, DateTime nowLocal)
    {
        if (string.IsNullOrWhiteSpace(runLogDir) || !Directory.Exists(runLogDir))
        {
            _items.Add(new BundleItem("run-logs/", "no unattended run logs on this host", Included: false));
            return;
        }

        // The seven-day window uses the caller's local time, matching LastWriteTime, which is
        // local too.
        var cutoff = nowLocal - RunLogWindow;
        var logs = Directory.GetFiles(runLogDir, "dalrofen-dba-*.log")
            .Select(f => new FileInfo(f))
            .Where(f => f.LastWriteTime >= cutoff)
            .OrderByDescending(f => f.LastWriteTime)
            .ToList();
        if (logs.Count == 0)
        {
            _items.Add(new BundleItem("run-logs/", $"no runs in the last {(int)RunLogWindow.TotalDays} days", Included: false));
            return;
        }

        foreach (var log in logs)
        {
            // Run logs pass through AddFile so the secret-file check and redaction apply to them
            // as well.
            AddFile(Path.Combine("run-logs", log.Name), log.FullName, "Scheduled or unattended run");
        }
    }

    private void Write(string name, string content)
    {
        // Zip entry names use forward slashes, so Path.Combine's backslashes are replaced.
        using var writer = new StreamWriter(_zip.CreateEntry(name.Replace('\\', '/'), CompressionLevel.Optimal).Open(), Encoding.UTF8);
        writer.Write(content);
    }

    /// <summary>The contents listing, written last so it matches what actually went in.</summary>
    private string BuildManifest(string host, DateTime nowLocal, string toolVersion, string reference)
    {
        var manifest = new StringBuilder();
        manifest.AppendLine("Dalrofen support bundle");
        manifest.AppendLine("=====================");
        manifest.AppendLine($"Reference   : {reference}");
        manifest.AppendLine($"Host        : {host}");
        manifest.AppendLine($"Collected   : {nowLocal:yyyy-MM-dd HH:mm:ss} (local)");
        manifest.AppendLine($"Tool version: {toolVersion}");
        manifest.AppendLine($"Windows     : {Environment.OSVersion.VersionString}");
        manifest.AppendLine();
        manifest.AppendLine("Passwords and key material are NOT included. Values that look like");
        manifest.AppendLine("secrets are replaced with ***REDACTED*** — the setting name is kept");
        manifest.AppendLine("so it is still visible whether one was configured.");
        manifest.AppendLine();
        manifest.AppendLine("Contents");
        manifest.AppendLine("--------");
        foreach (var item in _items)
        {
            // Names are padded to 44 characters so the notes line up in a column.
            manifest.AppendLine($"{(item.Included ? "[x]" : "[ ]")} {item.Name,-44} {item.Note}");
        }

        return manifest.ToString();
    }
}
