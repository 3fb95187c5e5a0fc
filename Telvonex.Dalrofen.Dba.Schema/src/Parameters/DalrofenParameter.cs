namespace Telvonex.Dalrofen.Dba.Schema.Parameters;

/// One 'parameter set label' as its program stores it: a MUNPARMS row.
///
/// `Default` is the value the program itself holds in code; it is used only when nothing is on file.
public sealed record DalrofenParameter(
    string Label,
    string Default,
    string Description,
    IReadOnlyList<string> LegacyLabels,
    string DeclaredIn)
{
    /// False for the presence flags (no default): creating one switches the feature ON, so seeding
    /// never creates it.
    public bool IsSeedable => Default.Length > 0;
}

/// The value a parameter resolves to, where it came from, and the label that supplied it.
public sealed record ResolvedParameter(
    DalrofenParameter Parameter,
    string Value,
    ParameterValueSource Source,
    string? SourceLabel);

/// Where a parameter's value came from.
public enum ParameterValueSource
{
    /// MUNPARMS already holds the canonical label.
    Canonical,

    /// Only a label a much older Dalrofen release wrote is on file.
    Legacy,

    /// Nothing is on file; the program runs with its own built-in value.
    Default,
}

/// What seeding did, or would do, for one parameter.
public enum ParameterSeedAction
{
    /// A non-blank row with the canonical label is already on file. Never rewritten.
    AlreadyPresent = 0,

    /// A row with the canonical label is on file but blank; it is shown, not overwritten.
    Empty = 1,

    /// Only a legacy label carries the value; seeding writes it under the canonical label.
    MigratesLegacy = 2,

    /// No row exists; one is created with the default.
    Seed = 3,

    /// No row exists and the parameter has no default: the row stays missing.
    Missing = 4,
}
