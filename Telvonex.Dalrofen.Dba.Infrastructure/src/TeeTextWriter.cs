using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Telvonex.Dalrofen.Dba.Infrastructure;

/// <summary>
/// Writes everything a command says to the console AND to a file
/// as well, so someone can be walked through it afterwards.
/// </summary>
/// <remarks>
/// Every line is also <b>remembered in memory</b> for
/// <see cref="RecentLines"/>, for the failure summary. Colour escape
/// sequences go to the console unchanged and are stripped from the
/// file, where they would only be noise.
/// </remarks>
public sealed class TeeTextWriter : TextWriter
{
    /// <summary>Most of the console output a failure summary quotes.</summary>
    private const int MaxRecentLines = 40;

    /// <summary>A partial line is held up to this long; longer and it is split.</summary>
    private const int MaxPendingChars = 4096;

    /// <summary>Most recent unattended run logs kept on disk.</summary>
    private const int MaxRunLogs = 200;

    /// <summary>
    /// Matches CSI sequences such as colour codes: ESC, '[', digits and semicolons, then one
    /// letter.
    /// </summary>
    private static readonly Regex AnsiEscape = new(@"\x1B\[[0-9;]*[A-Za-z]", RegexOptions.Compiled);
    private static readonly TimeSpan Retention = TimeSpan.FromDays(30);

    /// <summary>The console as it was before this writer took it over.</summary>
    private readonly TextWriter _console;

    /// <summary>The log file.</summary>
    private readonly StreamWriter _file;

    /// <summary>What has been written since the last newline.</summary>
    private readonly StringBuilder _pending = new();

    /// <summary>The tail of the output. This is what a failure summary quotes.</summary>
    private readonly Queue<string> _recent = new();

    private TeeTextWriter(TextWriter console, StreamWriter file, string filePath)
    {
        _console = console;
        _file = file;
        FilePath = filePath;
    }

    /// <summary>The full path of the log file being written.</summary>
    public string FilePath { get; }

    /// <summary>
    /// The last lines printed, oldest first, colour stripped.
    /// </summary>
    public IReadOnlyList<string> RecentLines
    {
        get
        {
            lock (_recent)
            {
                return [.. _recent];
            }
        }
    }

    /// <summary>
    /// Opens the log and switches output to both places.
    /// </summary>
    /// <param name="logFileArg">
    /// Either a file name or a directory. Given a directory, or
    /// nothing that looks like a file, a timestamped file is
    /// created inside it.
    /// </param>
    /// <returns><c>null</c> if the file could not be opened.</returns>
    public static TeeTextWriter? Create(string logFileArg, TextWriter? consoleOut = null)
    {
        try
        {
            // Surrounding quotes are dropped so a quoted path passed on a command line still
            // resolves.
            var path = logFileArg.Trim().Trim('"');

            // Anything without an extension counts as a directory, so "logs" and "logs\" both get
            // a timestamped file inside them.
            if (path.EndsWith(Path.DirectorySeparatorChar) ||
                path.EndsWith(Path.AltDirectorySeparatorChar) ||
                Directory.Exists(path) ||
                !Path.HasExtension(path))
            {
                Directory.CreateDirectory(path);
                // Pruning runs only when a timestamped name is generated, because only those files
                // match the prune pattern.
                PruneOldLogs(path);
                // Seconds are the finest part of the name, so two runs starting in the same second
                // open the same file and the second truncates it.
                path = Path.Combine(path, $"dalrofen-dba-{DateTime.Now:yyyyMMdd-HHmmss}.log");
            }
            else if (Path.GetDirectoryName(path) is { } dir && !string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // FileShare.ReadWrite lets the log be read or collected while the run is still writing
            // it; AutoFlush keeps the file current if the process dies.
            var file = new StreamWriter(
                new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                AutoFlush = true
            };

            return new TeeTextWriter(consoleOut ?? Console.Out, file, Path.GetFullPath(path));
        }
        catch
        {
            // Any failure, including a bad path or a locked file, yields null so the caller can
            // run without a log file.
            return null;
        }
    }

    /// <summary>Starts echoing everything <c>Console</c> writes to the file as well.</summary>
    public void Attach() => Console.SetOut(this);

    public override Encoding Encoding => _console.Encoding;

    public override void Write(char value)
    {
        _console.Write(value);
        // A single char still goes through Buffer so it joins the pending line and a newline
        // written alone can complete it.
        Buffer(stackalloc char[] { value });
    }

    public override void Write(string? value)
    {
        _console.Write(value);
        if (value is not null)
        {
            Buffer(value.AsSpan());
        }
    }

    public override void WriteLine(string? value)
    {
        _console.WriteLine(value);
        if (value is not null)
        {
            Buffer(value.AsSpan());
        }

        // The console wrote its own newline above; this copy terminates the buffered line so it
        // reaches the file.
        Buffer(CoreNewLine);
    }

    public override void Write(char[] buffer, int index, int count)
    {
        _console.Write(buffer, index, count);
        Buffer(buffer.AsSpan(index, count));
    }

    // Complete lines go straight to the file. Only the unfinished
    // tail is held back, because a progress counter such as
    //
    //     Profile 3/40 (7%)
    //
    // is several writes with no newline until it is done, and is
    // logged and remembered as one line.

    /// <summary>Writes what has arrived, holding back only an unfinished line.</summary>
    private void Buffer(ReadOnlySpan<char> text)
    {
        // A write may contain several lines, or none; everything is appended first and then split
        // on '\n'.
        _pending.Append(text);

        var start = 0;
        for (var i = 0; i < _pending.Length; i++)
        {
            if (_pending[i] != '\n')
            {
                continue;
            }

            // Only '\n' ends a line, so a trailing '\r' from CRLF is removed before escapes are
            // stripped.
            var line = AnsiEscape.Replace(_pending.ToString(start, i - start).TrimEnd('\r'), "");
            _file.WriteLine(line);
            Remember(line);
            start = i + 1;
        }

        if (start > 0)
        {
            // Removing consumed lines once after the loop keeps the scan indexes valid while it
            // runs.
            _pending.Remove(0, start);
        }

        // A line that does not end is written out once it grows too long.
        if (_pending.Length > MaxPendingChars)
        {
            // An overlong unfinished line goes to the file without a newline and is never
            // remembered, so RecentLines never sees it.
            FlushPending();
        }
    }

    /// <summary>Remembers one line of output for <see cref="RecentLines"/>.</summary>
    private void Remember(string line)
    {
        lock (_recent)
        {
            _recent.Enqueue(line);
            // Keeps the tail at no more than 40 lines, dropping the oldest first.
            while (_recent.Count > MaxRecentLines)
            {
                _recent.Dequeue();
            }
        }
    }

    /// <summary>Writes out the held-back tail without needing its end of line.</summary>
    private void FlushPending()
    {
        if (_pending.Length == 0)
        {
            return;
        }

        _file.Write(AnsiEscape.Replace(_pending.ToString(), ""));
        _pending.Clear();
    }

    public override void Flush()
    {
        _console.Flush();
        // Held-back text is written before the file flush so a caller's Flush puts it on disk.
        FlushPending();
        _file.Flush();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            try
            {
                // Put the console back before the file is closed.
                Console.SetOut(_console);
                // Pending text is written without a final newline, so the last line is kept even
                // if the run never ended it.
                FlushPending();
                _file.Dispose();
            }
            catch
            {
                // Logging must never fail the command it is logging.
            }
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Deletes run logs older than the retention window, then enough
    /// of the oldest that no more than <see cref="MaxRunLogs"/>
    /// remain.
    /// </summary>
    public static void PruneOldLogs(string dir)
    {
        try
        {
            // Local time is used to match the LastWriteTime values it is compared against.
            var cutoff = DateTime.Now - Retention;
            var logs = Directory.GetFiles(dir, "dalrofen-dba-*.log")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTime)
                .ToList();

            // Files past 30 days plus everything beyond the newest 200; Distinct stops a file that
            // qualifies both ways from being deleted twice.
            foreach (var f in logs.Where(f => f.LastWriteTime < cutoff).Concat(logs.Skip(MaxRunLogs)).Distinct())
            {
                try
                {
                    f.Delete();
                }
                catch
                {
                    // In use, or not ours to delete.
                }
            }
        }
        catch
        {
            // Pruning must never fail the run it is tidying up.
        }
    }
}
