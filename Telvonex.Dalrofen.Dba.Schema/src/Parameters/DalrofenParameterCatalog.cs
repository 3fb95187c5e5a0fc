using System.Text.RegularExpressions;

namespace Telvonex.Dalrofen.Dba.Schema.Parameters;

/// The parameters declared by the Dalrofen 'parm' programs. The application is whatever these programs
/// say it is; this is their text, read into data.
///
/// The declarations are the munparmDef calls of munparmseed.p; the program stays the single source.
public static class DalrofenParameterCatalog
{
    public static IReadOnlyList<DalrofenParameter> All => Parsed.Value;

    public static DalrofenParameter Get(string label)
        => All.FirstOrDefault(p => p.Label.Equals(label, StringComparison.OrdinalIgnoreCase))
           ?? throw new KeyNotFoundException($"No Dalrofen program declares the site parameter '{label}'.");

    /// <summary>
    /// The catalogue is read from the assembled script with no overrides and no header, so it
    /// always reflects the vendored text, and it is parsed once per process.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<DalrofenParameter>> Parsed = new(() =>
        Parse(DalrofenParameterSeedScript.Build(null), "munparmseed.p"));

    /// <summary>
    /// Four quoted arguments: label, default, description, legacy labels. A doubled quote inside an
    /// argument is an escaped quote, so the argument runs on past it.
    /// </summary>
    private static readonly Regex MunparmDef = new(
        @"munparmDef\s*\(\s*""((?:[^""]|"""")*)""\s*,\s*""((?:[^""]|"""")*)""\s*,\s*""((?:[^""]|"""")*)""\s*,\s*""((?:[^""]|"""")*)""\s*\)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// The declarations in a block of Dalrofen source, in file order, first occurrence of each label wins.
    public static IReadOnlyList<DalrofenParameter> Parse(string ablSource, string declaredIn)
    {
        // Comments are stripped first so a commented-out munparmDef call declares nothing.
        var text = AblText.StripComments(ablSource);
        var found = new List<DalrofenParameter>();
        foreach (Match m in MunparmDef.Matches(text))
        {
            var label = Unquote(m.Groups[1].Value).Trim();
            // A blank label is skipped, and a later call for a label already seen is ignored,
            // compared without case.
            if (label.Length == 0 || found.Any(p => p.Label.Equals(label, StringComparison.OrdinalIgnoreCase)))
                continue;
            // The fourth argument is a comma list; "OLD1, ,OLD2" yields ["OLD1", "OLD2"].
            var legacy = Unquote(m.Groups[4].Value)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            found.Add(new DalrofenParameter(label,
                Unquote(m.Groups[2].Value),
                Unquote(m.Groups[3].Value),
                legacy,
                declaredIn));
        }
        return found;
    }

    private static string Unquote(string s) => s.Replace("\"\"", "\"");
}
