namespace Telvonex.Dalrofen.Dba.Core.Models;

public static class RolePermissions
{
    /// <summary>
    /// Roles missing from this table get no access at all, because IsAllowed returns false for
    /// them. Each rule is a command path with words separated by single spaces and is compared
    /// case-sensitively.
    /// </summary>
    private static readonly Dictionary<UserRole, (string[] Allow, string[] Block)> DefaultRules = new()
    {
        [UserRole.Client] = (
            Allow:
            [
                "discover", "dashboard", "status", "logs", "help",
                "support",
                "schema compare", "schema status", "schema list", "structure status",
                "health", "ai status", "creds status", "setup ports status",
                "maintenance status"
            ],
            Block: []
        ),
        [UserRole.Dev] = (
            Allow: ["*"],
            Block:
            [
                "start", "stop", "restart",
                "backup", "backup online", "backup offline", "restore",
                "creds rotate",
                "users add", "users remove", "users grant-dba", "users revoke-dba",
                "users grant", "users revoke",
                "setup firewall add", "setup firewall remove",
                "setup odbc create", "setup odbc remove",
                "setup ports reserve", "setup ports release",
                "schedule install", "schedule remove",
                "maintenance start", "maintenance end", "maintenance abort", "maintenance renew",
            ]
        ),
        [UserRole.Admin] = (
            Allow: ["*"],
            Block: []
        ),
        // Operator: can control the instance (service + backups) but cannot
        // change setup, credentials, users, firewall, or schedule.
        // Also blocked: the "backup schema" subcommand.
        [UserRole.Operator] = (
            Allow:
            [
                "discover", "dashboard", "status", "logs", "help", "version", "completion",
                "support",
                "start", "stop", "restart",
                "backup",
                // Read-only setup views — useful to explain *what* the current setup looks like.
                "setup validate", "setup config", "setup ports status",
                // Allow inspecting the catalog — read-only.
                "config",
                "creds status", "schema status", "schema list", "structure status",
                "health", "ai status", "maintenance status"
            ],
            Block:
            [
                "backup schema",
            ]
        ),
    };

    /// <summary>
    /// Determines if a role is allowed to execute a Tool command.
    /// Supports patterns:
    ///   "command" — blocks the entire command
    ///   "command subcommand" — blocks the subcommand
    ///   "command *" — blocks all subcommands
    /// </summary>
    public static bool IsAllowed(UserRole role, string command, string? subCommand = null)
    {
        if (!DefaultRules.TryGetValue(role, out var rules))
            return false;

        // A subcommand is joined to its command with one space, so rules such as "backup schema"
        // compare against that exact spacing.
        var fullCommand = subCommand != null ? $"{command} {subCommand}" : command;

        // Blacklist always wins.
        if (rules.Block.Any(b => Matches(b, fullCommand)))
            return false;

        // Wildcard whitelist → anything else in the tree is allowed.
        if (rules.Allow.Contains("*"))
            return true;

        // Without a "*" entry, the invocation needs an explicit rule. Block was already checked,
        // so Operator's "backup" entry admits "backup online" but never "backup schema".
        return rules.Allow.Any(a => Matches(a, fullCommand));
    }

    /// <summary>
    /// Matches a rule against an invocation.
    ///   rule "*"          → matches anything.
    ///   rule "cmd *"      → matches "cmd <sub>" for any <sub>.
    ///   rule "cmd"        → matches "cmd" and any "cmd <sub>".
    ///   rule "cmd sub"    → matches "cmd sub" and anything below it.
    /// </summary>
    private static bool Matches(string rule, string invocation)
    {
        if (rule == "*") return true;

        if (rule.EndsWith("*"))
        {
            // "cmd *" trims to "cmd ", so it matches any "cmd <sub>" but not bare "cmd".
            var prefix = rule.TrimEnd('*');
            return invocation.StartsWith(prefix, StringComparison.Ordinal);
        }

        // The trailing space keeps "status" from matching an unrelated "statusx" while still
        // covering "status <sub>".
        return invocation == rule || invocation.StartsWith(rule + " ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Resolves the effective role from: env var → config file → default (Client).
    /// </summary>
    public static UserRole Resolve(UserRole? configRole = null)
    {
        // The environment variable overrides the config role. A value that fails to parse falls
        // through to config instead of raising an error.
        var envRole = Environment.GetEnvironmentVariable("DALROFEN_DBA_ROLE");
        // Enum.TryParse also accepts numeric text, even undefined values. An undefined role has no
        // entry in DefaultRules, so IsAllowed denies everything for it.
        if (!string.IsNullOrWhiteSpace(envRole) &&
            Enum.TryParse<UserRole>(envRole, ignoreCase: true, out var parsed))
            return parsed;

        // An explicit config role, including Admin, applies only when the environment variable is
        // unset or unparsable.
        if (configRole.HasValue)
            return configRole.Value;

        // Safe default — tightest role in the hierarchy.
        return UserRole.Client;
    }

    /// <summary>Blacklisted commands/subcommands for the caller.</summary>
    public static string[] GetBlocked(UserRole role)
        => DefaultRules.TryGetValue(role, out var rules) ? rules.Block : [];
}
