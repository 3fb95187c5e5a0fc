using Telvonex.Dalrofen.Dba.Infrastructure.Processes;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Discovery;

/// <summary>
/// Re-reads an existing broker start script so databases keep their
/// known-good broker ports without being hard-coded here.
///
/// The script holds <c>call :startdb NAME 4GLPORT SQLPORT</c> lines
/// and broker command lines such as:
///
///     "C:\...\bin\_proapsv.exe" -db SUA -H host -S 6610 -n 40 -ServerType 4GL ...
/// </summary>
public static class LegacyStartScript
{
    public static IReadOnlyList<(string Name, int Port, int SqlPort)> ParseStartDbCalls(string text)
    {
        var results = new List<(string Name, int Port, int SqlPort)>();

        // Multiline makes ^ and $ match per line, and the whole line must be exactly the call with
        // a name and two numbers; trailing arguments cause no match.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text,
            @"^\s*call\s+:startdb\s+([A-Za-z0-9_]+)\s+(\d+)\s+(\d+)\s*$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline))
        {
            // \d+ can exceed int range; such lines are dropped rather than throwing.
            if (int.TryParse(m.Groups[2].Value, out var port) && int.TryParse(m.Groups[3].Value, out var sql))
                results.Add((m.Groups[1].Value, port, sql));
        }

        return results;
    }

    public static IReadOnlyList<BrokerPortLocator.BrokerCommand> ParseBrokerLines(string text)
    {
        var results = new List<BrokerPortLocator.BrokerCommand>();

        foreach (var line in text.Split('\n'))
        {
            var l = line.Trim();
            if (l.Length == 0) continue;
            // Batch comment lines (:: or rem) are skipped so commented-out brokers are not picked
            // up as live ones.
            if (l.StartsWith("::") || l.StartsWith("rem ", StringComparison.OrdinalIgnoreCase)) continue;
            // Only lines carrying "-db " are parsed, and only those yielding a positive port are
            // kept.
            if (!l.Contains("-db ", StringComparison.OrdinalIgnoreCase)) continue;

            var cmd = BrokerPortLocator.ParseBrokerCommand(l);
            if (cmd.Port > 0) results.Add(cmd);
        }

        return results;
    }

    /// <summary>
    /// Parse the header of a database log, which records how the broker was launched:
    /// <c>... -S 6610 -H host -n 40 -ServerType 4GL ...</c>
    /// </summary>
    public static (int? Port, string? Host, int? MaxUsers, string? ServerType) ParseBrokerLogHeader(string text)
    {
        int? Num(string t, string flag)
        {
            // The flag must start the text or follow whitespace, so "-S" does not match inside
            // "-ServerType" or another token, and "-S" is never read from "-SS".
            var m = System.Text.RegularExpressions.Regex.Match(t, @"(?:^|\s)" + System.Text.RegularExpressions.Regex.Escape(flag) + @"\s+(\d+)");
            return m.Success && int.TryParse(m.Groups[1].Value, out var v) ? v : null;
        }

        // Quotes around the host are optional and excluded from the captured value; the first -H
        // in the text wins.
        var hostMatch = System.Text.RegularExpressions.Regex.Match(text, @"(?:^|\s)-H\s+""?([^\s""]+)""?");
        var stMatch = System.Text.RegularExpressions.Regex.Match(text, @"(?:^|\s)-ServerType\s+(\w+)");

        return (Num(text, "-S"), hostMatch.Success ? hostMatch.Groups[1].Value : null, Num(text, "-n"),
                stMatch.Success ? stMatch.Groups[1].Value : null);
    }
}
