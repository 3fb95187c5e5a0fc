using System.Text;

namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>
/// Reads the <c>.e</c> file that <c>prodict/load_df</c> produces and turns its raw
/// error dump into structured entries.
/// <para/>
/// Two classes of entry are distinguished:
/// <list type="bullet">
/// <item><b>Already exists</b> — the target database already has that table/field.</item>
/// <item><b>Real failures</b> — e.g. unable to create a field.</item>
/// </list>
/// </summary>
public static class LoadDfErrorReport
{
    /// <summary>One error entry: the "** Error …" header plus the line that follows it.</summary>
    public sealed record Entry(string Header, string Detail)
    {
        /// <summary>True when the DB object already exists.</summary>
        public bool IsAlreadyExists =>
            Detail.Contains("already exists", StringComparison.OrdinalIgnoreCase);

        public override string ToString() =>
            string.IsNullOrEmpty(Detail) ? Header : $"{Header} — {Detail}";
    }

    /// <summary>
    /// The outcome of reading a .e file. <see cref="ReadError"/> is non-null when
    /// the file exists but could not be read at all — a
    /// state distinct from "read fine, found no errors".
    /// </summary>
    public sealed record Result(
        IReadOnlyList<Entry> AlreadyExists,
        IReadOnlyList<Entry> Real,
        string? ReadError = null)
    {
        /// <summary>No real failures and no read failure.</summary>
        public bool IsSuccess => Real.Count == 0 && ReadError == null;
        /// <summary>
        /// Shared instance; its arrays are empty and cannot be added to.
        /// </summary>
        public static readonly Result Empty = new(Array.Empty<Entry>(), Array.Empty<Entry>());
    }

    /// <summary>Reads and parses a .e file, or returns <see cref="Result.Empty"/> when it does not exist.</summary>
    public static Result FromFile(string errorPath)
    {
        // A missing file means load_df reported nothing, so it counts as success, unlike an
        // unreadable file.
        if (!File.Exists(errorPath))
            return Result.Empty;
        try
        {
            return Parse(File.ReadAllLines(errorPath));
        }
        catch (Exception ex)
        {
            // Read failures turn into ReadError instead of an exception, which makes IsSuccess
            // false.
            return new Result(Array.Empty<Entry>(), Array.Empty<Entry>(),
                "could not read " + Path.GetFileName(errorPath) + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Parses the .e text into entries. A line that starts with <c>** Error</c> opens a
    /// new entry; the first non-blank line after it is taken as the detail.
    /// </summary>
    public static Result Parse(IEnumerable<string> lines)
    {
        var alreadyExists = new List<Entry>();
        var real = new List<Entry>();

        string? header = null;
        var detail = new StringBuilder();

        void Flush()
        {
            // With no open header, stray lines before the first "** Error" produce no entry.
            if (header == null) return;
            var e = new Entry(header, detail.ToString());
            (e.IsAlreadyExists ? alreadyExists : real).Add(e);
            header = null;
            detail.Clear();
        }

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // A new header closes the previous entry, so an entry with no detail line still gets
            // reported.
            if (line.StartsWith("** Error", StringComparison.OrdinalIgnoreCase))
            {
                Flush();
                header = line;
            }
            else if (header != null && line.Length > 0 && detail.Length == 0)
            {
                detail.Append(line);
            }
        }
        // Closes the last entry, which no following header would flush.
        Flush();

        return new Result(alreadyExists, real);
    }
}
