using Telvonex.Dalrofen.Dba.Core.Models;

namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>
/// Per-database schema <b>version stamp</b>: records which schema version (e.g. "v6") a
/// <b>physical database</b> is on, so drift detection knows which reference to compare
/// against. Stored in a <c>SchemaVersion</c> table inside each database.
///
/// <para>Reading and writing the stamp through Progress goes via <see cref="ProgresSession"/>;
/// the stamp table is created on first use by loading <see cref="TableDf"/> through
/// <see cref="DfLoader"/>. A database that has never been stamped has no <c>SchemaVersion</c>
/// table yet — <see cref="ReadAsync"/> inspects the live data dictionary (<c>_File</c>) and
/// reports that explicitly rather than failing.</para>
/// </summary>
public static class SchemaVersionStamp
{
    /// <summary>The stamp table name.</summary>
    public const string TableName = "SchemaVersion";

    /// <summary>
    /// The table definition used to create the stamp table on first use, via
    /// <see cref="DfLoader"/>: version, applied-at, checksum, target database and applied-by
    /// fields, with a unique primary index on version and target database.
    /// </summary>
    public static string TableDf => "ADD TABLE \"SchemaVersion\"\r\n  AREA \"Schema Area\"\r\n  DUMP-NAME \"schemave\"\r\n  LABEL \"Schema Version Tracking\"\r\n  DESCRIPTION \"Tracks applied schema versions for Dalrofen DBA\"\r\n\r\nADD FIELD \"Version\" OF \"SchemaVersion\" AS character\r\n  FORMAT \"x(30)\"\r\n  INITIAL \"\"\r\n  POSITION 2\r\n  MAX-WIDTH 60\r\n  LABEL \"Schema Version\"\r\n  COLUMN-LABEL \"Version\"\r\n  ORDER 10\r\n\r\nADD FIELD \"AppliedAt\" OF \"SchemaVersion\" AS character\r\n  FORMAT \"x(25)\"\r\n  INITIAL \"\"\r\n  POSITION 3\r\n  MAX-WIDTH 50\r\n  LABEL \"Applied At\"\r\n  COLUMN-LABEL \"Applied\"\r\n  ORDER 20\r\n\r\nADD FIELD \"Checksum\" OF \"SchemaVersion\" AS character\r\n  FORMAT \"x(64)\"\r\n  INITIAL \"\"\r\n  POSITION 4\r\n  MAX-WIDTH 128\r\n  LABEL \"Migration Checksum\"\r\n  COLUMN-LABEL \"Checksum\"\r\n  ORDER 30\r\n\r\nADD FIELD \"TargetDb\" OF \"SchemaVersion\" AS character\r\n  FORMAT \"x(20)\"\r\n  INITIAL \"\"\r\n  POSITION 5\r\n  MAX-WIDTH 40\r\n  LABEL \"Database Name\"\r\n  COLUMN-LABEL \"Target DB\"\r\n  ORDER 40\r\n\r\nADD FIELD \"AppliedBy\" OF \"SchemaVersion\" AS character\r\n  FORMAT \"x(60)\"\r\n  INITIAL \"\"\r\n  POSITION 6\r\n  MAX-WIDTH 120\r\n  LABEL \"Applied By\"\r\n  COLUMN-LABEL \"By\"\r\n  ORDER 50\r\n\r\nADD INDEX \"VersionIdx\" ON \"SchemaVersion\"\r\n  AREA \"Schema Area\"\r\n  UNIQUE\r\n  PRIMARY\r\n  INDEX-FIELD \"Version\" ASCENDING\r\n  INDEX-FIELD \"TargetDb\" ASCENDING\r\n\r\n.\r\nPSC\r\ncpstream=ISO8859-1\r\n.\r\n0000000000\r\n";

    /// <summary>
    /// Reads the stamp from <paramref name="target"/>. On a database where the table doesn't
    /// exist yet, this returns a <see cref="ReadResult"/> with
    /// <see cref="ReadResult.TableExists"/> false and no error — the caller decides what that
    /// means (it's created on first stamp).
    /// </summary>
    public static async Task<ReadResult> ReadAsync(OpenEdgeTarget target, bool singleUser = false, CancellationToken ct = default)
    {
        // NO-LOCK: the catalog is only read here.
        const string readLogic =
            "FIND FIRST _File WHERE _File._File-Name = \"SchemaVersion\" NO-LOCK NO-ERROR.\n"
            + "IF NOT AVAILABLE _File THEN DO: PUT UNFORMATTED \"STAMP-NOTABLE\" SKIP. QUIT. END.\n"
            + "DEFINE VARIABLE hb AS HANDLE NO-UNDO.\n"
            + "DEFINE VARIABLE hq AS HANDLE NO-UNDO.\n"
            + "CREATE BUFFER hb FOR TABLE \"SchemaVersion\".\n"
            + "CREATE QUERY hq.\n"
            + "hq:SET-BUFFERS(hb).\n"
            + "hq:QUERY-PREPARE(\"FOR EACH SchemaVersion NO-LOCK\").\n"
            + "hq:QUERY-OPEN().\n"
            + "REPEAT:\n"
            + "    hq:GET-NEXT().\n"
            + "    IF hq:QUERY-OFF-END THEN LEAVE.\n"
            + "    PUT UNFORMATTED \"STAMP|\" hb::Version \"|\" hb::AppliedAt \"|\" hb::Checksum \"|\" hb::AppliedBy SKIP.\n"
            + "END.\n"
            + "hq:QUERY-CLOSE().\n"
            + "DELETE OBJECT hq.\n"
            + "DELETE OBJECT hb.\n"
            + "PUT UNFORMATTED \"STAMP-END\" SKIP.\n"
            + "QUIT.\n";

        // Progress is invoked with a fixed 30-second timeout; a blocking error here means nothing
        // could be concluded about the table, so it is reported as an error rather than as a
        // missing table.
        var outcome = await ProgresSession.RunAsync(target, readLogic, timeout: TimeSpan.FromSeconds(30), singleUser: singleUser, ct: ct);
        if (outcome.BlockingError is { } blocked)
        {
            return new ReadResult(TableExists: false, Entries: Array.Empty<Entry>(), Error: blocked);
        }

        // The marker is checked before STAMP-END because the ABL quits straight after printing it,
        // so STAMP-END never appears on this path.
        if (outcome.Output.Contains("STAMP-NOTABLE", StringComparison.Ordinal))
        {
            // The table doesn't exist yet on this target — not an error.
            return new ReadResult(TableExists: false, Entries: Array.Empty<Entry>(), Error: null);
        }

        // Without STAMP-END the query did not run to completion, so even partial STAMP rows are
        // discarded rather than returned as a truncated list.
        if (!outcome.Output.Contains("STAMP-END", StringComparison.Ordinal))
        {
            return new ReadResult(TableExists: false, Entries: Array.Empty<Entry>(),
                Error: $"could not read SchemaVersion: {Trim(outcome.Output)}");
        }

        // Each row is "STAMP|Version|AppliedAt|Checksum|AppliedBy"; missing trailing fields become
        // empty strings. A value containing '|' shifts the later fields, since the split is not
        // escape-aware.
        var entries = outcome.Output.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.StartsWith("STAMP|", StringComparison.Ordinal))
            .Select(l => l.Split('|'))
            .Select(p => new Entry(Version: p.ElementAtOrDefault(1) ?? "", AppliedAt: p.ElementAtOrDefault(2) ?? "",
                Checksum: p.ElementAtOrDefault(3) ?? "", AppliedBy: p.ElementAtOrDefault(4) ?? ""))
            .ToList();
        return new ReadResult(TableExists: true, Entries: entries, Error: null);
    }

    /// <summary>
    /// Stamps <paramref name="version"/> (and its <paramref name="checksum"/>) onto the
    /// target, creating the <c>SchemaVersion</c> table first if it doesn't exist yet (by
    /// writing <see cref="TableDf"/> to a temporary file and loading it through
    /// <see cref="DfLoader"/>). Re-stamping the same version for the same database updates
    /// the existing row rather than creating a duplicate.
    /// </summary>
    public static async Task<(bool ok, string detail)> RecordAsync(OpenEdgeTarget target,
        string version, string checksum, string appliedBy, bool singleUser = false, CancellationToken ct = default)
    {
        // Reading first decides whether the table must be created; a read error stops here so the
        // table definition is never loaded on top of an unknown state.
        var stamp = await ReadAsync(target, singleUser, ct);
        if (stamp.Error is { } readError)
        {
            return (false, readError);
        }

        if (!stamp.TableExists)
        {
            // The file name carries the database name, so parallel stamps of different databases
            // do not overwrite each other's temporary file.
            var dfPath = Path.Combine(Path.GetTempPath(), $"telvonex-dalrofen-schema", $"schemaversion_{target.DatabaseName}.df");
            Directory.CreateDirectory(Path.GetDirectoryName(dfPath)!);
            // Written as Latin-1 to match the cpstream=ISO8859-1 trailer in the definition text.
            await File.WriteAllTextAsync(dfPath, TableDf, System.Text.Encoding.Latin1, ct);
            var load = await DfLoader.LoadAsync(target, dfPath, singleUser: singleUser, ct: ct);
            // Cleanup failure is ignored; a leftover temporary file must not turn a successful
            // load into a failed stamp.
            try { File.Delete(dfPath); } catch { }
            if (!load.Success)
            {
                return (false, $"could not create SchemaVersion: {load.Detail}");
            }
        }

        // UTC timestamp formatted here, so stamps sort ordinally by time.
        var now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        // Find-or-create on (Version, TargetDb), the unique primary index, so re-stamping updates
        // AppliedAt, Checksum and AppliedBy in place. Every interpolated value goes through
        // EscapeAbl because it lands inside a double-quoted ABL literal.
        var writeLogic =
            "DEFINE VARIABLE hb AS HANDLE NO-UNDO.\n"
            + "CREATE BUFFER hb FOR TABLE \"SchemaVersion\".\n"
            + "DO TRANSACTION:\n"
            + $"    hb:FIND-FIRST(\"WHERE Version = \" + QUOTER(\"{EscapeAbl(version)}\") + \" AND TargetDb = \" + QUOTER(\"{EscapeAbl(target.DatabaseName)}\"), EXCLUSIVE-LOCK) NO-ERROR.\n"
            + "    IF NOT hb:AVAILABLE THEN DO:\n"
            + "        hb:BUFFER-CREATE().\n"
            + $"        hb::Version = \"{EscapeAbl(version)}\".\n"
            + $"        hb::TargetDb = \"{EscapeAbl(target.DatabaseName)}\".\n"
            + "    END.\n"
            + $"    hb::AppliedAt = \"{now}\".\n"
            + $"    hb::Checksum = \"{EscapeAbl(checksum)}\".\n"
            + $"    hb::AppliedBy = \"{EscapeAbl(appliedBy)}\".\n"
            + "END.\n"
            + "DELETE OBJECT hb.\n"
            + "PUT UNFORMATTED \"STAMP-OK\" SKIP.\n"
            + "QUIT.\n";

        // STAMP-OK is printed only after the transaction block ends, so its absence means the
        // write was not confirmed.
        var outcome = await ProgresSession.RunAsync(target, writeLogic, timeout: TimeSpan.FromSeconds(30), singleUser: singleUser, ct: ct);
        if (outcome.BlockingError is { } writeBlocked)
        {
            return (false, writeBlocked);
        }

        return outcome.Output.Contains("STAMP-OK", StringComparison.Ordinal)
            ? (true, $"{version} recorded in SchemaVersion")
            : (false, $"stamp not confirmed: {Trim(outcome.Output)}");
    }

    /// <summary>
    /// Reads the stamp rows from <c>PUB.SchemaVersion</c> over an already-open SQL
    /// connection, as a read-only query. Returns <c>null</c> when the table can't be read
    /// (for example because it hasn't been created yet).
    /// </summary>
    public static IReadOnlyList<Entry>? ReadOverSql(System.Data.IDbConnection connection)
    {
        // Only the four stamp fields are read; TargetDb is not selected, so rows for every target
        // stored in this table are returned together.
        const string sql = "SELECT \"Version\", \"AppliedAt\", \"Checksum\", \"AppliedBy\" FROM PUB.\"SchemaVersion\"";
        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            using var reader = cmd.ExecuteReader();
            // Null columns become empty strings, and values are trimmed so fixed-width padding
            // does not affect comparisons.
            string Col(int i) => reader.IsDBNull(i) ? "" : reader.GetString(i).Trim();
            var entries = new List<Entry>();
            while (reader.Read())
            {
                entries.Add(new Entry(Col(0), Col(1), Col(2), Col(3)));
            }

            return entries;
        }
        catch
        {
            // No SchemaVersion table yet (or no catalog access): treated as "not yet stamped".
            return null;
        }
    }

    /// <summary>
    /// Shortens output for error messages: at most 200 characters, with line breaks flattened only
    /// when cutting; shorter output keeps its original line breaks.
    /// </summary>
    private static string Trim(string s)
    {
        var t = s.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return t.Length <= 200 ? s.Trim() : t[..200];
    }

    /// <summary>ABL string-literal escape (text is inside a double-quoted literal).</summary>
    internal static string EscapeAbl(string s) => s.Replace("~", "~~", StringComparison.Ordinal).Replace("\"", "~\"", StringComparison.Ordinal);

    /// <summary>
    /// One stamped version, as recorded in a database. <paramref name="Checksum"/> identifies
    /// the migration content that was applied under that version.
    /// </summary>
    public sealed record Entry(string Version, string AppliedAt, string Checksum, string AppliedBy);

    /// <summary>The outcome of reading the stamp table of one database.</summary>
    public sealed record ReadResult(bool TableExists, IReadOnlyList<Entry> Entries, string? Error)
    {
        /// <summary>The latest stamped entry, or <c>null</c> when this database has no stamp rows.</summary>
        public Entry? Latest => Entries.OrderByDescending(e => e.AppliedAt, StringComparer.Ordinal).FirstOrDefault();
    }
}
