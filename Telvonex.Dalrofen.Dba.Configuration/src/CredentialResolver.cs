#nullable enable
using System;
using System.Linq;
using System.Threading.Tasks;
using Telvonex.Dalrofen.Dba.Core.Models;

namespace Telvonex.Dalrofen.Dba.Configuration;

/// <summary>
/// Resolves the dba CLI's database identity. <see cref="ResolveAsync"/> / <see cref="Resolve"/>
/// return the effective DB user/password to inject as <c>-U</c>/<c>-P</c> into 4GL sessions.
///
/// <para>The password can come from <see cref="IProtectedSecretStore"/>. <c>_secretStore</c> is
/// nullable; without it the store is simply skipped.</para>
///
/// <para>Precedence (highest to lowest): <see cref="RunCredentials"/> (per-invocation
/// <c>--password</c>) → <c>DALROFEN_DBA_DBUSER</c>/<c>DALROFEN_DBA_DBPASSWORD</c> env vars → the protected
/// store → the selected site profile → fallback (<c>user</c> / empty password). The fallback
/// <c>-U user -P </c> only matches a database with no password.</para>
/// </summary>
public class CredentialResolver
{
    /// <summary>Env var that overrides the DB user.</summary>
    public const string UserEnvVar = "DALROFEN_DBA_DBUSER";

    /// <summary>Env var that overrides the DB password.</summary>
    public const string PasswordEnvVar = "DALROFEN_DBA_DBPASSWORD";

    /// <summary>
    /// Fallback user when neither the env var, the store nor the site profile supplies one
    /// (<c>-U user -P </c>).
    /// </summary>
    public const string FallbackUser = "user";

    /// <summary>Empty fallback password — matches the '-U user -P ' literal.</summary>
    public const string FallbackPassword = "";

    private readonly ConfigManager _configManager;
    private readonly IProtectedSecretStore? _secretStore;
    private readonly RunCredentials? _runCredentials;

    /// <summary>
    /// Identical diagnostic for a command that must authenticate to the database when no
    /// password resolves — so every such command reports the same actionable message.
    /// Pointers are the setter (<c>creds set</c>) and the env override this resolver reads.
    /// </summary>
    public static string MissingPasswordMessage(string action) =>
        $"No DB password resolves — {action} authenticates to the database. " +
        $"Run 'dalrofen-dba creds set' (or set {PasswordEnvVar}); " +
        $"see 'dalrofen-dba creds status' for where it resolves from.";

    public CredentialResolver(ConfigManager configManager, IProtectedSecretStore? secretStore = null, RunCredentials? runCredentials = null)
    {
        _runCredentials = runCredentials;
        _configManager = configManager ?? throw new ArgumentNullException(nameof(configManager));
        _secretStore = secretStore;
    }

    /// <summary>Async resolution — primary entry point.</summary>
    public async Task<(string User, string Password)> ResolveAsync(string? siteId = null)
    {
        // Load config when the cached one has no sites yet.
        var config = _configManager.Config;
        // An empty site list is read as "not loaded yet", so a config that really has no sites is
        // reloaded on every call.
        if (config.Sites.Count == 0)
            config = await _configManager.LoadAsync();

        // Same resolution as Resolve; only the choice of config differs.
        return ResolveFrom(config, siteId);
    }

    /// <summary>
    /// Synchronous resolution, for tooling that cannot await. Uses the cached runtime config as it
    /// is; callers needing the on-disk config should use <see cref="ResolveAsync"/>.
    /// </summary>
    public (string User, string Password) Resolve(string? siteId = null)
        => ResolveFrom(_configManager.Config, siteId);

    private (string User, string Password) ResolveFrom(DalrofenMasterConfig config, string? siteId)
    {
        // --password for this invocation wins over everything, including the env var, so a single
        // command can try a DB with a known password without changing the resolution order at all.
        var runCreds = _runCredentials;
        // An empty --password counts as unset and falls through to the env vars, because IsSet
        // needs a non-empty password.
        if (runCreds != null && runCreds.IsSet)
            return (runCreds.User ?? FallbackUser, runCreds.Password!);

        var envUser = Environment.GetEnvironmentVariable(UserEnvVar);
        var envPass = Environment.GetEnvironmentVariable(PasswordEnvVar);

        // Null when the config has no sites; every later use of the profile is null-guarded.
        var profile = SelectSite(config, siteId);

        // Target id is profile id > explicit > default site > 'default', so a config without
        // sites still reaches the protected store.
        var targetId = profile?.Id ?? (!string.IsNullOrEmpty(siteId) ? siteId : config.DefaultSite) ?? "default";

        // Both lookups are skipped (null) when no store was given; an empty stored value falls
        // through just like a missing one.
        var storedUser = _secretStore?.GetUser(targetId);
        var storedPass = _secretStore?.GetPassword(targetId);

        // Each source is taken only when non-empty, so an env user set to "" does not blank the
        // user; it falls through to the store, the profile and then "user".
        var user = !string.IsNullOrEmpty(envUser) ? envUser
                 : !string.IsNullOrEmpty(storedUser) ? storedUser
                 : !string.IsNullOrEmpty(profile?.DbUser) ? profile.DbUser
                 : FallbackUser;

        // A non-empty env var wins over the store; a non-empty stored password wins over the
        // site profile.
        var password = envPass != null && envPass.Length > 0 ? envPass
                     : storedPass != null && storedPass.Length > 0 ? storedPass
                     : profile != null ? profile.DbPassword : FallbackPassword;

        // User and password are chosen independently, so the pair can mix sources, such as an env
        // user with a stored password.
        return (user, password);
    }

    // Null when config has no sites — callers must guard. Otherwise the matching site, or the
    // first one when none matches.
    private static SiteProfileConfig? SelectSite(DalrofenMasterConfig config, string? siteId)
    {
        // Lets the caller fall back to the default site id for the store lookup.
        if (config.Sites.Count == 0) return null;

        // The match ignores case, so "Plant1" selects site "plant1"; an unknown id silently
        // selects the first site rather than failing.
        var targetId = !string.IsNullOrEmpty(siteId) ? siteId : config.DefaultSite;
        return config.Sites.FirstOrDefault(s =>
                   string.Equals(s.Id, targetId, StringComparison.OrdinalIgnoreCase))
               ?? config.Sites[0];
    }
}
