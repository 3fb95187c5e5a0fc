namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>How to turn a committed <see cref="UpdateComparison"/> into a deployed update.</summary>
public static class SchemaUpdateCommand
{
    /// <summary>
    /// The follow-up, for every status that is not <c>identical</c> and not
    /// <c>additive</c> (an additive-only result under <c>--full</c> is
    /// <c>identical</c>). One command either way: a comparison with findings
    /// is never committed, so a later run that finds nothing is the gate
    /// passing, not competing evidence.
    /// </summary>
    public static string For(string? database = null) =>
        string.IsNullOrWhiteSpace(database)
            ? "dalrofen-dba schema update --execute"
            : $"dalrofen-dba schema update {database} --execute";
}
