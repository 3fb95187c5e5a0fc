namespace Telvonex.Dalrofen.Dba.Configuration;

/// <summary>
/// Protected storage for database admin-account credentials, keyed by site id.
/// </summary>
public interface IProtectedSecretStore
{
    /// <summary>True when this build has a real secure-storage backend.</summary>
    bool IsSupported { get; }

    /// <summary>Path of the secret store (for diagnostics).</summary>
    string StorePath { get; }

    /// <summary>The protected admin user for <paramref name="siteId"/>, or <c>null</c> if none is saved/decryptable.</summary>
    string? GetUser(string siteId);

    /// <summary>The protected admin password for <paramref name="siteId"/>, or <c>null</c> if none is saved/decryptable.</summary>
    string? GetPassword(string siteId);

    /// <summary>Protects and stores the admin credential for a site (overwrites any previous one).</summary>
    void Set(string siteId, string user, string password);

    /// <summary>Removes a site's stored credentials. Returns true when something was removed.</summary>
    bool Clear(string siteId);

    /// <summary>Site ids that currently have a stored entry.</summary>
    IReadOnlyCollection<string> Sites { get; }
}
