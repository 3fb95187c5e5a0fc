using Microsoft.Extensions.DependencyInjection;
using Telvonex.Dalrofen.Dba.Core;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli.Commands;

internal sealed class LogsCommand : ICommandHandler
{
    public async Task<int> ExecuteAsync(IServiceProvider services, string[] args)
    {
        // Only the first argument is read, lower-cased, so the database name is matched
        // case-insensitively and any extra arguments are ignored.
        var dbName = args.FirstOrDefault()?.ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(dbName))
        {
            AnsiConsole.MarkupLine("[red]Usage: dalrofen-dba logs <database>[/]");
            AnsiConsole.MarkupLine("  e.g. dalrofen-dba logs dalrofen");
            return 1;
        }

        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (env is null) return 1;

        var cluster = CommandHelpers.ResolveCluster(services);
        var dbPath = cluster.DbPathFor(dbName, env.DbDataPath);
        // The log sits beside the database path with an ".lg" suffix, e.g. a path ending "dalrofen"
        // gives "dalrofen.lg".
        var logPath = dbPath + ".lg";

        if (!File.Exists(logPath))
        {
            AnsiConsole.MarkupLine($"[yellow]Log file not found: {logPath.EscapeMarkup()}[/]");
            return 1;
        }

        AnsiConsole.Write(new Rule($"[bold cyan]Log: {dbName}.lg[/]").RuleStyle("grey"));

        // Tail: read the last lines through a stream that lets other processes
        // keep writing to and deleting the file while it is read.
        var (lines, totalSize) = await ReadTailSharedAsync(logPath, maxLines: 50);

        foreach (var line in lines)
        {
            // A line holding "**" counts as an error even without the word ERROR; error wins over
            // warning when a line holds both.
            if (line.Contains("ERROR", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("**"))
            {
                AnsiConsole.MarkupLine($"[red]{line.EscapeMarkup()}[/]");
            }
            else if (line.Contains("WARN", StringComparison.OrdinalIgnoreCase))
            {
                AnsiConsole.MarkupLine($"[yellow]{line.EscapeMarkup()}[/]");
            }
            else
            {
                AnsiConsole.MarkupLine(line.EscapeMarkup());
            }
        }

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine($"[grey]Showing last {lines.Length} lines from {logPath.EscapeMarkup()} ({FormatBytes(totalSize)})[/]");
        AnsiConsole.MarkupLine("[grey]Use --tail for live tailing (coming soon).[/]");

        return 0;
    }

    /// <summary>
    /// Reads the final <paramref name="maxBytes"/> of a possibly-live log file
    /// without taking an exclusive lock. Returns the last <paramref name="maxLines"/>
    /// lines plus the file's total size as reported by the same handle.
    /// </summary>
    private static async Task<(string[] lines, long totalSize)> ReadTailSharedAsync(string path, int maxLines, int maxBytes = 256 * 1024)
    {
        // FileShare.ReadWrite | Delete lets the database keep appending to, truncating or rotating
        // the log while this handle is open.
        await using var fs = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);

        var total = fs.Length;
        // Reads at most maxBytes; a 100-byte file gives readLen 100, a 1 MB file gives 262144, and
        // the cast is safe because the min is capped by an int.
        var readLen = (int)Math.Min(maxBytes, total);
        // Seeking back by readLen from the end lands at offset 0 when the whole file fits.
        fs.Seek(-readLen, SeekOrigin.End);

        var buffer = new byte[readLen];
        var read = await fs.ReadAsync(buffer.AsMemory(0, readLen));
        // A multi-byte UTF-8 character split at the start of the window decodes to a replacement
        // character, but only in the torn first line that is then dropped.
        var text = System.Text.Encoding.UTF8.GetString(buffer, 0, read);

        var all = text.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        // When we didn't read the whole file, the first segment is almost
        // certainly a torn line — drop it.
        if (readLen < total && all.Length > 1) all = all[1..];

        // Blank lines, including the empty piece after a trailing newline, are removed before
        // taking the last maxLines.
        return (all.Where(l => l.Length > 0).TakeLast(maxLines).ToArray(), total);
    }

    /// <summary>
    /// Binary units: 1536 bytes shows as "1.5 KB", 3 GB as "3.00 GB".
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):F2} GB",
    };
}
