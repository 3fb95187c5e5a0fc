using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>
/// The <b>numbered revision</b> of an embedded reference schema, computed from the same
/// <c>dump.df</c> files that get applied — so what the revision stamp claims and what actually
/// gets applied cannot drift apart, because they are read from the same bytes.
/// </summary>
public sealed class ReferenceRevision
{
    /// <summary>
    /// The key ignores case, so "V6" and "v6" share one cached task. A faulted task stays cached as
    /// well.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<ReferenceRevision>> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The version may contain any characters except whitespace, and the r-number must be the last
    /// token. For example "v6 r12" gives v6 and 12, while "v6 rev 12" does not match.
    /// </summary>
    private static readonly Regex StampPattern = new("^(?<v>\\S+) r(?<n>\\d+)$", RegexOptions.CultureInvariant);

    /// <summary>The reference schema version this revision belongs to.</summary>
    public string Version { get; }

    /// <summary>The numbered revision from the reference manifest; 0 when the manifest names none.</summary>
    public int Number { get; }

    /// <summary>Content hash keyed by database name — one per set of <c>dump.df</c> definitions.</summary>
    public IReadOnlyDictionary<string, string> DatabaseHashes { get; }

    private ReferenceRevision(string version, int number, IReadOnlyDictionary<string, string> hashes)
    {
        Version = version;
        Number = number;
        DatabaseHashes = hashes;
    }

    /// <summary>The version the stamp line names: <c>&lt;version&gt; r&lt;number&gt;</c>.</summary>
    public string StampVersion => FormatStampVersion(Version, Number);

    /// <summary>The human-readable line: <c>&lt;version&gt; rev &lt;number&gt;</c>.</summary>
    public override string ToString() => $"{Version} rev {Number}";

    /// <summary>The content hash of <paramref name="database"/>, or <c>null</c> for a database the
    /// reference never declared.</summary>
    public string? HashFor(string database) =>
        DatabaseHashes.TryGetValue(database, out var h) ? h : null;

    /// <summary>Computes and memoizes the current revision for <paramref name="version"/>: however
    /// many concurrent callers ask before it exists, it is computed once and all of them await the
    /// same task.</summary>
    public static Task<ReferenceRevision> CurrentAsync(string version = "v6-multicurrency")
        => Cache.GetOrAdd(version, ComputeAsync);

    private static async Task<ReferenceRevision> ComputeAsync(string version)
    {
        // Keys are lowercased and the dictionary ignores case, so the same database name in
        // different case forms is treated as one entry.
        var dfs = await new SchemaLoader(Microsoft.Extensions.Logging.Abstractions.NullLogger<SchemaLoader>.Instance).LoadRawTableDfAsync(version);
        var hashes = dfs.ToDictionary(
            kv => kv.Key.ToLowerInvariant(),
            kv => Hash(kv.Value),
            StringComparer.OrdinalIgnoreCase);
        // A missing manifest, or one with no revision, leaves the number at 0.
        var number = SchemaLoader.LoadManifest(version)?.Revision ?? 0;
        return new ReferenceRevision(version, number, hashes);
    }

    /// <summary>
    /// Content hash of a database's table definitions: tables ordered by lower-cased name, line
    /// endings folded to LF and trailing whitespace trimmed, SHA-256 as lowercase hex.
    /// </summary>
    public static string Hash(IReadOnlyDictionary<string, string> tableDfs)
    {
        var b = new StringBuilder();
        // Ordering by the lowercased name with ordinal comparison makes the hash independent of
        // the dictionary's order and of case. Every line, including the last, ends with LF, so
        // differences in the final newline do not change the hash.
        foreach (var (table, df) in tableDfs.OrderBy(kv => kv.Key.ToLowerInvariant(), StringComparer.Ordinal))
            b.Append("TABLE ").Append(table.ToLowerInvariant()).Append('\n')
             .Append(df.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(l => l.TrimEnd()).Aggregate(new StringBuilder(), (sb, l) => sb.Append(l).Append('\n')));

        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(b.ToString())));
    }

    /// <summary>Formats the numbered stamp version.</summary>
    public static string FormatStampVersion(string version, int number) => $"{version} r{number}";

    /// <summary>
    /// Parses a stamp version into its version identifier and revision number. Returns
    /// <c>false</c> on a version that does not match the numbered form.
    /// </summary>
    public static bool TryParseStampVersion(string? stamp, out string version, out int number)
    {
        version = stamp?.Trim() ?? "";
        number = 0;
        var m = StampPattern.Match(version);
        if (!m.Success) return false;
        version = m.Groups["v"].Value;
        // A number too large for int makes the parse fail, so out-of-range stamps count as
        // non-matching even though the pattern accepted them.
        return int.TryParse(m.Groups["n"].Value, out number);
    }

    /// <summary>
    /// Classifies where a database stands relative to this build's revision, from its stamp rows:
    /// the newest row in the numbered form decides, otherwise the newest row of any form.
    /// </summary>
    public RevisionStatus StatusOf(string database, IReadOnlyList<SchemaVersionStamp.Entry>? entries)
    {
        if (entries is null || entries.Count == 0)
            return StatusOf(database, null, null);
        // AppliedAt is compared as an ordinal string, so "newest" is only correct when stamps use
        // a sortable format such as ISO 8601.
        var newest = entries
            .Where(e => TryParseStampVersion(e.Version, out _, out _))
            .OrderByDescending(e => e.AppliedAt, StringComparer.Ordinal)
            .FirstOrDefault();
        newest ??= entries.OrderByDescending(e => e.AppliedAt, StringComparer.Ordinal).First();
        return StatusOf(database, newest.Version, newest.Checksum);
    }

    public RevisionStatus StatusOf(string database, string? stampedVersion, string? stampedChecksum)
    {
        // A whitespace-only stamp is treated the same as no stamp at all.
        if (string.IsNullOrWhiteSpace(stampedVersion))
            return new RevisionStatus(RevisionState.Unstamped, null, "not stamped");
        if (!TryParseStampVersion(stampedVersion, out var stampedBase, out var stampedNumber))
            return new RevisionStatus(RevisionState.BeforeRevisions, null, $"{stampedVersion.Trim()}, before revisions");
        // A database the reference never declared has no hash, so it can only ever be Behind.
        var designHash = HashFor(database);
        // Current needs the identity AND the design: the versions agree, and the checksum names
        // this exact reference.
        if (string.Equals(stampedBase, Version, StringComparison.OrdinalIgnoreCase)
            && designHash is not null
            && string.Equals(stampedChecksum?.Trim(), designHash, StringComparison.OrdinalIgnoreCase))
            return new RevisionStatus(RevisionState.Current, stampedNumber, $"rev {stampedNumber} — current");
        return new RevisionStatus(RevisionState.Behind, stampedNumber,
            $"rev {stampedNumber} — this build needs rev {Number}");
    }

}
