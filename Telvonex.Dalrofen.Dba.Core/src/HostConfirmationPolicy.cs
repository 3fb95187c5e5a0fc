namespace Telvonex.Dalrofen.Dba.Core;

/// <summary>
/// Decides whether a host-level command may run.
///
/// <para>An interactive run needs no confirmation. A non-interactive run
/// (for example a scheduled task) must carry <c>--confirm-host=NAME</c>, and
/// that NAME is checked against the machine the command is actually on.</para>
///
/// <para>Kept free of side effects: it neither prompts nor reads the
/// registration, so the caller stays in charge of asking, and the same
/// answer holds when the command is keyed from a wrapper.</para>
/// </summary>
public static class HostConfirmationPolicy
{
    /// <summary>The switch that names the host a non-interactive run is meant for.</summary>
    public const string Flag = "--confirm-host";

    /// <summary>
    /// <c>named</c> and <c>thisHost</c> are host names. Comparison
    /// strips any domain suffix and ignores case — Windows reports the
    /// machine name either way, and a name typed at the prompt would
    /// otherwise have to match on case as well as on identity.
    /// </summary>
    public static HostConfirmation Evaluate(bool interactive, string named, string thisHost)
    {
        // An interactive run returns before the name is looked at, so an empty or wrong name is
        // never rejected here.
        if (interactive)
            return new(HostConfirmationVerdict.NotRequired, thisHost, named);

        if (string.IsNullOrWhiteSpace(named))
            return new(HostConfirmationVerdict.Missing, thisHost, named);

        // Only the first label counts, so "db01.corp" matches "DB01"; two hosts sharing a first
        // label also match.
        var namedShort = Short(named);
        var thisShort = Short(thisHost);

        return namedShort.Equals(thisShort, StringComparison.OrdinalIgnoreCase)
            ? new(HostConfirmationVerdict.Confirmed, thisHost, named)
            : new(HostConfirmationVerdict.WrongHost, thisHost, named);
    }

    /// <summary>
    /// Split always yields at least one element, so an empty or dotted-only name gives an empty
    /// string rather than throwing.
    /// </summary>
    static string Short(string host) => host.Trim().Split('.')[0];
}
