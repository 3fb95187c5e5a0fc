#nullable enable
namespace Telvonex.Dalrofen.Dba.Configuration;

/// <summary>
/// One-invocation DB credentials, never persisted — set by a command run with an explicit
/// password (e.g. <c>--password x</c>). Unlike <c>DALROFEN_DBA_DBPASSWORD</c>, which stays set for
/// the whole session, this is meant to live only as long as the command using it.
/// Keep it scoped to one command invocation rather than on a longer-lived singleton.
/// </summary>
public sealed class RunCredentials
{
    /// <summary>
    /// Null user falls back to "user" in CredentialResolver.
    /// </summary>
    public string? User { get; private set; }
    public string? Password { get; private set; }

    /// <summary>True only when a password was actually supplied.</summary>
    public bool IsSet => !string.IsNullOrEmpty(Password);

    /// <summary>
    /// Calling Set again replaces both values; an empty password leaves IsSet false.
    /// </summary>
    public void Set(string? user, string password)
    {
        User = user;
        Password = password;
    }
}
