using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Telvonex.Dalrofen.Dba.Schema.Parameters;

/// munparmseed.p: the self-contained procedure that seeds MUNPARMS, built from the vendored Dalrofen
/// sources; kept beside the parameters declared in the vendored programs, so the list a user can add
/// parameters to and the parameters read at runtime are one and the same.
///
/// A site may override any parameter's value. The override is compiled into the script the user
/// downloads - the program is never edited in place.
public static class DalrofenParameterSeedScript
{
    public const string FileName = "munparmseed.p";
    private const string ResourcePrefix = "programs/";

    // Stands in munparmseed.p where the site's override rows are created; it is replaced whole by them.
    internal const string OverridesMarker = "/* @@TELVONEX-SITE-OVERRIDES@@ */";

    /// The MUNPARMS-seeding program. `overrides` are the site's values, one per parameter exactly as
    /// declared in the Dalrofen source; they are validated against this catalogue, and any problem is
    /// reported as an ArgumentException.
    public static string Build(string? generatedBy, IReadOnlyList<ParameterOverride>? overrides = null)
    {
        // With no overrides the marker is left in the script and no notice is added.
        overrides ??= Array.Empty<ParameterOverride>();
        var sources = LoadSources();
        // The script is found by file name alone, so its folder under programs/ doesn't matter.
        var hit = sources.FirstOrDefault(kv => Path.GetFileName(kv.Key).Equals(FileName, StringComparison.OrdinalIgnoreCase));
        if (hit.Value is null)
            throw new InvalidOperationException(
                $"{FileName} is not embedded in {typeof(DalrofenParameterSeedScript).Assembly.GetName().Name}.");

        // Includes are inlined before overrides are spliced, so a munparmDef call declared in an
        // include is overridden too.
        var script = Inline(hit.Value, sources, 0);

        var notice = string.Empty;
        if (overrides.Count > 0)
        {
            var problems = ParameterOverrideValidator.Validate(overrides);
            if (problems.Count > 0)
                throw new ArgumentException(string.Join(" ", problems.Select(p => $"{p.Label}: {p.Message}")), nameof(overrides));

            var catalog = DalrofenParameterCatalog.All;
            var ordered = overrides
                .Select(o => (Parameter: catalog.First(p => p.Label.Equals(o.Label.Trim(), StringComparison.OrdinalIgnoreCase)),
                              Override: o))
                .OrderBy(x => x.Parameter.Label, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var byLabel = ordered.ToDictionary(x => x.Parameter.Label, x => x.Override.Value, StringComparer.OrdinalIgnoreCase);

            // Replacement runs outside comments, so a commented-out call keeps its original
            // default.
            script = AblText.ReplaceOutsideCommentsAcrossStrings(script, MunparmDefCall, m =>
            {
                // Labels are matched trimmed and without case, as the catalogue parses them.
                var label = m.Groups[1].Value.Replace("\"\"", "\"").Trim();
                if (!byLabel.TryGetValue(label, out var site)) return m.Value; // no site override for this parameter

                // Splice the value inside its own quotes; every character around it is left exactly as
                // written - the closing quote, the spacing, the comma.
                var value = m.Groups[2];
                // Offsets are relative to the match: a default at index 40 in a match starting at
                // 30 is spliced from offset 10.
                return m.Value[..(value.Index - m.Index)] + site + m.Value[(value.Index - m.Index + value.Length)..];
            });

            // The marker check comes after splicing but before replacement, so a missing marker
            // fails the whole build instead of shipping a script with half the overrides.
            if (!script.Contains(OverridesMarker, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    $"{FileName} has no site-override marker, so overrides cannot be applied. Re-vendor it from programs/README.md.");

            // The marker is replaced by one create/assign line per override, in label order.
            script = script.Replace(OverridesMarker, string.Join(Environment.NewLine,
                ordered.Select(x => $"create tt-override. assign tt-override.ov-label = \"{x.Parameter.Label}\" tt-override.ov-value = \"{x.Override.Value}\".")));

            var note = new StringBuilder()
                .AppendLine("/*")
                .AppendLine($" * SITE CUSTOMISATION - {DateTime.Now:yyyy-MM-dd}")
                .AppendLine(" * -------------------------------")
                .AppendLine(" * These are this site's answers, not new product defaults: the master includes")
                .AppendLine(" * (mun535parm.i / mun1357parm.i) are unchanged. A parameter not yet on file is created")
                .AppendLine(" * with the site value. A parameter already on file keeps its value unless the program")
                .AppendLine(" * is run with apply-overrides, which sets exactly the labels below and nothing else.")
                .AppendLine(" * Downloading a plain copy from the bridge would not carry them; this one is built from")
                .AppendLine(" * the overrides saved on the bridge host.")
                .AppendLine(" *")
                .AppendLine($" *   {"LABEL",-20}  {"PRODUCT DEFAULT",-16}  SITE VALUE");
            foreach (var (parameter, over) in ordered)
            {
                var product = parameter.Default.Length == 0 ? "(blank)" : parameter.Default;
                // Labels are padded to 20 and defaults to 16; a longer one pushes the next column
                // right rather than being cut.
                note.AppendLine($" *   {parameter.Label,-20}  {product,-16}  {over.Value}{(parameter.IsSeedable ? string.Empty : "   [presence flag - creating it switches the feature on]")}");
            }
            notice = note.AppendLine(" */").ToString();
        }

        // The catalogue calls Build(null), so it gets no dated header.
        if (generatedBy is null) return notice + script;

        var header = new StringBuilder()
            .AppendLine("/*")
            .AppendLine($" * {FileName} - self-contained copy downloaded from {generatedBy}")
            .AppendLine($" * on {DateTime.Now:yyyy-MM-dd HH:mm}. Every include is inlined, so it runs even where the")
            .AppendLine(" * Dalrofen installation predates munparm.i. Run it in dry-run mode first; see the")
            .AppendLine(" * program header below.")
            .AppendLine(" */")
            .ToString();
        return header + notice + script;
    }

    /// Replace '{path/file.i}' with that file's text, recursively, in one pass over the original text.
    private static string Inline(string text, IReadOnlyDictionary<string, string> sources, int depth)
    {
        // Depth is capped at 8 levels, so an include that includes itself fails instead of
        // recursing without end.
        if (depth > 8) throw new InvalidOperationException("Include nesting deeper than 8 levels while building the seed program.");
        return AblText.ReplaceOutsideComments(text, IncludeReference, m =>
        {
            // Includes resolve by leaf name only, so two vendored files with the same name in
            // different folders can't be told apart.
            var leaf = Path.GetFileName(m.Groups[1].Value.Replace('\\', '/'));
            var found = sources.FirstOrDefault(kv =>
                Path.GetFileName(kv.Key).Equals(leaf, StringComparison.OrdinalIgnoreCase));
            if (found.Value is null)
                throw new InvalidOperationException(
                    $"{FileName} includes {m.Groups[1].Value}, which is not vendored under products/dalrofen/dba/{ResourcePrefix.TrimEnd('/')}.");
            return Inline(found.Value, sources, depth + 1);
        });
    }

    private static readonly Regex IncludeReference =
        new(@"\{\s*([A-Za-z0-9_./\\-]+\.i)\s*\}", RegexOptions.Compiled);

    /// A munparmDef call together with its label and its program default, so an override can be spliced
    /// without touching anything else. The label is the first quoted argument; the value is the second,
    /// and it must be followed by a comma for the call to match.
    private static readonly Regex MunparmDefCall = new(
        @"munparmDef\s*\(\s*""((?:[^""]|"""")*)""\s*,\s*""((?:[^""]|"""")*)""(?=\s*,)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    [ExcludeFromCodeCoverage]
    private static IReadOnlyDictionary<string, string> LoadSources()
    {
        var assembly = typeof(DalrofenParameterSeedScript).Assembly;
        var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in assembly.GetManifestResourceNames())
        {
            // Backslashes become slashes so the prefix test works whichever separator the resource
            // name uses.
            var n = name.Replace('\\', '/');
            if (!n.StartsWith(ResourcePrefix, StringComparison.OrdinalIgnoreCase)) continue;
            if (!n.EndsWith(".p", StringComparison.OrdinalIgnoreCase) &&
                !n.EndsWith(".i", StringComparison.OrdinalIgnoreCase)) continue;
            using var stream = assembly.GetManifestResourceStream(name)!;
            using var reader = new StreamReader(stream, Encoding.Latin1); // ABL source is single-byte text
            // A later resource whose normalised name equals an earlier one overwrites it.
            sources[n] = reader.ReadToEnd();
        }
        return sources;
    }
}
