namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>How a database's stamp relates to the current reference revision.</summary>
/// <param name="State">The categorical verdict.</param>
/// <param name="StampedNumber">The revision number the database's stamp carries, when it has one —
/// <c>null</c> for <see cref="RevisionState.Unstamped"/> and
/// <see cref="RevisionState.BeforeRevisions"/>.</param>
/// <param name="Text">Operator-facing reading.</param>
public sealed record RevisionStatus(
    RevisionState State,
    int? StampedNumber,
    string Text);
