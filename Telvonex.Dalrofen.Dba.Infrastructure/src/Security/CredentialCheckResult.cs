namespace Telvonex.Dalrofen.Dba.Infrastructure.Security;

/// <summary>
/// One database's answer to a login attempt. <see cref="BrokerUp"/> is false when no broker
/// answered, which says nothing for or against the credential.
/// </summary>
/// <param name="DatabaseName">The database the login was tried on.</param>
/// <param name="BrokerUp">A broker answered (it accepted or refused the login).</param>
/// <param name="Authenticated">The login succeeded.</param>
/// <param name="RejectedAsBadCredential">The broker refused the user / password.</param>
/// <param name="Error">Why the login did not succeed; null when it did.</param>
public sealed record CredentialCheckResult(
    string DatabaseName,
    bool BrokerUp,
    bool Authenticated,
    bool RejectedAsBadCredential,
    string? Error);

/// <summary>The verdict over every database's <see cref="CredentialCheckResult"/>.</summary>
public enum CredentialVerifyDecision
{
    /// <summary>The credential logged in on every database.</summary>
    Match,

    /// <summary>At least one broker refused the user / password.</summary>
    BadCredential,

    /// <summary>Nothing refused it, but not every database could be checked (or there were none).</summary>
    Unverifiable,
}
