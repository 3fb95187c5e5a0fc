namespace Telvonex.Dalrofen.Dba.Core;

/// <summary>
/// The outcome of confirming the target host: the verdict, this host, and the host the
/// operator named.
/// </summary>
public sealed record HostConfirmation(HostConfirmationVerdict Verdict, string ThisHost, string Named)
{
    /// <summary>Proceed for both a valid token and an operator-named host.</summary>
    public bool MayProceed => Verdict is HostConfirmationVerdict.Valid or HostConfirmationVerdict.AcceptOperatorNamed;
}
