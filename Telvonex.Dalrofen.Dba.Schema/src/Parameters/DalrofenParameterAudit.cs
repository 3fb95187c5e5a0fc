namespace Telvonex.Dalrofen.Dba.Schema.Parameters;

/// Everything the seed program decided, in the form the DBA tab shows it: one line per parameter the
/// program can declare, whether or not it is already on file.
public sealed class DalrofenParameterAudit
{
    public DalrofenParameterAudit(IReadOnlyList<ParameterSeedLine> lines) => Lines = lines;

    public IReadOnlyList<ParameterSeedLine> Lines { get; }

    /// The rows seeding would write, in the order of Lines.
    public IReadOnlyList<ParameterSeedLine> ToSeed => Lines.Where(l => l.WouldWrite).ToList();

    /// True when any line would be written by seeding.
    public bool NeedsSeeding => Lines.Any(l => l.WouldWrite);
}

/// What seeding would do to one parameter - the whole of the answer. `Resolved` carries the value,
/// where it came from, and the legacy label that supplied it.
public sealed record ParameterSeedLine(ResolvedParameter Resolved, ParameterSeedAction Action)
{
    public DalrofenParameter Parameter => Resolved.Parameter;

    /// True when seeding would create the canonical row, from a legacy value or from the default.
    public bool WouldWrite => Action is ParameterSeedAction.Seed or ParameterSeedAction.MigratesLegacy;
}

/// The open MUNPARMS, keyed by the trimmed label.
///
/// This is a pure value over (label, value) pairs so the resolution logic can be tested without a
/// database.
public sealed class IncparmSnapshot
{
    private readonly Dictionary<string, string> _rows =
        new(StringComparer.OrdinalIgnoreCase);

    public IncparmSnapshot(IEnumerable<(string? Label, string? Value)> rows)
    {
        foreach (var (label, value) in rows)
        {
            // A label with trailing blanks on file is found by its trimmed form.
            var key = (label ?? string.Empty).TrimEnd();
            // A null or all-blank label is never stored, so it can't shadow a real lookup.
            if (key.Length == 0) continue;

            // The first row for a label wins.
            _rows.TryAdd(key, value ?? string.Empty);
        }
    }

    public int Count => _rows.Count;

    public bool TryGet(string label, out string value)
        => _rows.TryGetValue(label.TrimEnd(), out value!);
}

/// The pure core of 'Seed database parameters'. No I/O: MUNPARMS is whatever snapshot is passed in,
/// the catalogue is what the vendored programs declare, and the answer is data.
public static class DalrofenParameterResolver
{
    /// The value the program would use, and where it would come from: the canonical label if it holds
    /// a non-blank value, then the first legacy label on file, then the program's own default.
    public static ResolvedParameter Resolve(DalrofenParameter parameter, IncparmSnapshot incparm)
    {
        // A canonical row holding only blanks falls through to the legacy labels, as if absent.
        if (incparm.TryGet(parameter.Label, out var canonical) && canonical.Trim().Length > 0)
            return new ResolvedParameter(parameter, canonical.Trim(), ParameterValueSource.Canonical, parameter.Label);

        // Legacy labels are tried in declared order; the first one on file wins even when a later
        // one holds a fuller value.
        foreach (var legacy in parameter.LegacyLabels)
        {
            if (!incparm.TryGet(legacy, out var value)) continue;

            // A blank legacy value still counts as present; it reads as "Y".
            var answer = value.Trim().Length == 0 ? "Y" : value.Trim();
            return new ResolvedParameter(parameter, answer, ParameterValueSource.Legacy, legacy);
        }

        // SourceLabel is null only for Default, since no label on file supplied the value.
        return new ResolvedParameter(parameter, parameter.Default, ParameterValueSource.Default, null);
    }

    /// Every parameter the Dalrofen catalogue declares, against what is actually on file. Declared by
    /// munparmDef calls in the vendored programs, not a table in this assembly.
    public static DalrofenParameterAudit Audit(
        IncparmSnapshot incparm,
        IEnumerable<DalrofenParameter>? parameters = null)
    {
        parameters ??= DalrofenParameterCatalog.All;
        // Lines are sorted by label without case, so the audit order doesn't depend on catalogue
        // order.
        var lines = parameters
            .OrderBy(p => p.Label, StringComparer.OrdinalIgnoreCase)
            .Select(p =>
            {
                var resolved = Resolve(p, incparm);

                // A canonical row that is on file but blank is reported, not overwritten.
                var action = incparm.TryGet(p.Label, out var onFile)
                    ? (onFile.Trim().Length > 0 ? ParameterSeedAction.AlreadyPresent : ParameterSeedAction.Empty)
                    : !p.IsSeedable ? ParameterSeedAction.Missing // presence flag: munparm.i never creates it
                    : resolved.Source == ParameterValueSource.Legacy ? ParameterSeedAction.MigratesLegacy
                    : ParameterSeedAction.Seed;
                return new ParameterSeedLine(resolved, action);
            })
            .ToList();
        return new DalrofenParameterAudit(lines);
    }
}
