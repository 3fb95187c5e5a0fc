namespace Telvonex.Dalrofen.Dba.Core;

/// <summary>
/// The outcome of confirming the target host: the verdict, this host, and the host the
/// operator named.
/// </summary>
public sealed record HostConfirmation(HostConfirmationVerdict Verdict, string ThisHost, string Named)
{
    /// <summary>Proceed when no confirmation is required or the named host is this one.</summary>
    public bool MayProceed => Verdict is HostConfirmationVerdict.NotRequired or HostConfirmationVerdict.Confirmed;
}
