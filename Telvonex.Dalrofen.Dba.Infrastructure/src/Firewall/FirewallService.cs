using Microsoft.Extensions.Logging;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Firewall;

/// <summary>One inbound Windows Firewall rule this tool owns.</summary>
public sealed record FirewallRule(string Name, int Port);

/// <summary>What happened to one rule in an add or remove.</summary>
public sealed record FirewallRuleResult(string Name, int Port, bool Success);

/// <summary>The per-rule outcome of <see cref="FirewallService.AddRulesAsync"/> or <see cref="FirewallService.RemoveRulesAsync"/>.</summary>
public sealed class FirewallResult
{
    public List<FirewallRuleResult> Rules { get; } = new();
}

/// <summary>
/// Inbound TCP rules for every database's broker ports, named "Dalrofen DBA &lt;db&gt; 4GL|SQL",
/// kept through <c>netsh advfirewall firewall</c>. Adding and deleting rules needs Administrator;
/// listing does not.
/// </summary>
public class FirewallService
{
    /// <summary>Every rule this tool creates starts with this, and only those are listed or removed.</summary>
    public const string RulePrefix = "Dalrofen DBA";

    private readonly ILogger<FirewallService> _logger;
    private readonly DatabaseCluster _cluster;

    public FirewallService(ILogger<FirewallService> logger, DatabaseCluster cluster)
    {
        _logger = logger;
        _cluster = cluster;
    }

    /// <summary>The rules the cluster needs: one per 4GL port and one per SQL port, in startup order.</summary>
    private IEnumerable<FirewallRule> PlannedRules() =>
        _cluster.StartupOrder()
            .SelectMany(d => new[]
            {
                new FirewallRule($"{RulePrefix} {d.Name} 4GL", d.FourGLPort),
                new FirewallRule($"{RulePrefix} {d.Name} SQL", d.SqlPort),
            })
            .Where(r => r.Port > 0);

    /// <summary>The Dalrofen DBA rules the firewall holds now. Empty when netsh cannot be run.</summary>
    public async Task<List<FirewallRule>> ListRulesAsync()
    {
        var (ok, output) = await RunNetshAsync("advfirewall firewall show rule name=all dir=in");
        return ok ? ParseRules(output) : new List<FirewallRule>();
    }

    /// <summary>
    /// Adds an inbound allow rule for each planned port. An existing rule of the same name is
    /// deleted first, so a re-run after a port change leaves one rule with the new port.
    /// </summary>
    public async Task<FirewallResult> AddRulesAsync()
    {
        var result = new FirewallResult();
        foreach (var rule in PlannedRules())
        {
            await RunNetshAsync($"advfirewall firewall delete rule name=\"{rule.Name}\"");
            var (ok, _) = await RunNetshAsync(
                $"advfirewall firewall add rule name=\"{rule.Name}\" dir=in action=allow protocol=TCP localport={rule.Port}");
            result.Rules.Add(new FirewallRuleResult(rule.Name, rule.Port, ok));
        }
        return result;
    }

    /// <summary>Deletes every Dalrofen DBA rule the firewall holds, whatever database it names.</summary>
    public async Task<FirewallResult> RemoveRulesAsync()
    {
        var result = new FirewallResult();
        foreach (var rule in (await ListRulesAsync()).DistinctBy(r => r.Name))
        {
            var (ok, _) = await RunNetshAsync($"advfirewall firewall delete rule name=\"{rule.Name}\"");
            result.Rules.Add(new FirewallRuleResult(rule.Name, rule.Port, ok));
        }
        return result;
    }

    /// <summary>
    /// Reads <c>netsh advfirewall firewall show rule</c> output: a block per rule that starts at
    /// "Rule Name:" and carries a "LocalPort:" line. Only rules named with <see cref="RulePrefix"/>
    /// are kept; a port that is not one number (Any, a range) reads as 0.
    /// </summary>
    public static List<FirewallRule> ParseRules(string output)
    {
        var rules = new List<FirewallRule>();
        string? name = null;
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            var key = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();

            if (key.Equals("Rule Name", StringComparison.OrdinalIgnoreCase))
            {
                name = value.StartsWith(RulePrefix, StringComparison.OrdinalIgnoreCase) ? value : null;
                if (name != null) rules.Add(new FirewallRule(name, 0));
            }
            else if (name != null && key.Equals("LocalPort", StringComparison.OrdinalIgnoreCase))
            {
                rules[^1] = rules[^1] with { Port = int.TryParse(value, out var port) ? port : 0 };
            }
        }
        return rules;
    }

    private Task<(bool Success, string Output)> RunNetshAsync(string arguments) => Task.Run(() =>
    {
        var (ok, output) = WindowsPortReservations.RunNetsh(arguments);
        // "No rules match" is a non-zero exit too, so a failure is only noted here; callers report it.
        if (!ok)
            _logger.LogDebug("netsh {Args} failed: {Output}", arguments, output.Trim());
        return (ok, output);
    });
}
