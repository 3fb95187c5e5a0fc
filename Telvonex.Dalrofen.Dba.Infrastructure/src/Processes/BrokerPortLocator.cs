using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Processes;

/// <summary>
/// Finds the OpenEdge brokers running on this machine from their command lines
/// (<c>_mprosrv -db SUA -H host -S 6610 -N TCP -n 40 … -ServerType 4GL</c>), and parses such a
/// line wherever it comes from — a running process or a start script.
/// </summary>
public static class BrokerPortLocator
{
    /// <summary>One broker (or broker-spawned server) command line, taken apart.</summary>
    public sealed record BrokerCommand(
        string? DatabaseName,
        string? DatabasePath,
        int Port,
        string? Host,
        bool IsSqlBroker,
        bool IsServerProcess,
        int? MaxUsers,
        int? MaxBrokerServers,
        int? MaxClientsPerServer,
        string? ServerType);

    /// <summary>
    /// Every running broker: each process whose command line runs <c>_mprosrv</c> with a
    /// <c>-db</c>. On Windows the command lines are read from WMI, elsewhere from <c>/proc</c>.
    /// Processes that vanish or cannot be read are skipped.
    /// </summary>
    public static IReadOnlyList<BrokerCommand> ListAll()
    {
        var result = new List<BrokerCommand>();
        IEnumerable<string> lines;
        try { lines = OperatingSystem.IsWindows() ? WindowsCommandLines() : ProcCommandLines(); }
        catch { return result; }

        foreach (var line in lines)
        {
            if (!line.Contains("_mprosrv", StringComparison.OrdinalIgnoreCase)) continue;
            var cmd = ParseBrokerCommand(line);
            if (cmd.DatabaseName != null) result.Add(cmd);
        }
        return result;
    }

    /// <summary>
    /// The <c>-S</c> port of the running 4GL broker serving <paramref name="dbPath"/> (a path
    /// without <c>.db</c>, or a bare name); 0 when none runs.
    /// </summary>
    public static int FindPort(string dbPath)
    {
        var broker = ListAll().FirstOrDefault(b =>
            !b.IsSqlBroker && !b.IsServerProcess && b.Port > 0 && Serves(b, dbPath));
        return broker?.Port ?? 0;
    }

    /// <summary>
    /// True when the broker serves <paramref name="dbPath"/>: the same full path when the broker
    /// names its database by path, the same name when it gives a bare name.
    /// </summary>
    internal static bool Serves(BrokerCommand broker, string dbPath)
    {
        if (broker.DatabasePath is not { } db) return false;
        var byPath = db.Contains('/') || db.Contains('\\');
        return byPath
            ? string.Equals(SafeFullPath(db), SafeFullPath(dbPath), StringComparison.OrdinalIgnoreCase)
            : string.Equals(broker.DatabaseName, DbName(dbPath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses one broker command line. The database name is the <c>-db</c> value without folder
    /// or <c>.db</c>; <c>-m3</c> or <c>-ServerType SQL</c> marks the SQL broker, <c>-m1</c>/<c>-m2</c>
    /// the servers a broker spawns.
    /// </summary>
    public static BrokerCommand ParseBrokerCommand(string commandLine)
    {
        var tokens = Tokenize(commandLine);
        string? Value(string flag)
        {
            var i = tokens.FindIndex(t => t == flag);
            return i >= 0 && i + 1 < tokens.Count ? tokens[i + 1] : null;
        }
        int? Number(string flag) => int.TryParse(Value(flag), out var v) ? v : null;

        var db = Value("-db");
        var serverType = Value("-ServerType");
        return new BrokerCommand(
            DatabaseName: db is null ? null : DbName(db),
            DatabasePath: db,
            Port: Number("-S") ?? 0,
            Host: Value("-H"),
            IsSqlBroker: tokens.Contains("-m3") || string.Equals(serverType, "SQL", StringComparison.OrdinalIgnoreCase),
            IsServerProcess: tokens.Contains("-m1") || tokens.Contains("-m2"),
            MaxUsers: Number("-n"),
            MaxBrokerServers: Number("-Mpb"),
            MaxClientsPerServer: Number("-Ma"),
            ServerType: serverType);
    }

    /// <summary>Splits a command line on blanks, keeping double-quoted parts together (quotes dropped).</summary>
    private static List<string> Tokenize(string commandLine) =>
        Regex.Matches(commandLine, "\"([^\"]*)\"|(\\S+)")
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
            .ToList();

    private static string DbName(string db)
    {
        var name = Path.GetFileName(db.Replace('\\', '/').TrimEnd('/'));
        return name.EndsWith(".db", StringComparison.OrdinalIgnoreCase) ? name[..^3] : name;
    }

    private static string SafeFullPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        try
        {
            var p = Path.GetFullPath(path);
            return p.EndsWith(".db", StringComparison.OrdinalIgnoreCase) ? p[..^3] : p;
        }
        catch { return path; }
    }

    /// <summary>Command lines from <c>/proc/&lt;pid&gt;/cmdline</c> (arguments NUL-separated).</summary>
    private static IEnumerable<string> ProcCommandLines()
    {
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out _)) continue;
            string raw;
            try { raw = File.ReadAllText(Path.Combine(dir, "cmdline")); }
            catch { continue; }
            if (raw.Length == 0) continue;
            yield return string.Join(' ', raw.TrimEnd('\0').Split('\0')
                .Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
        }
    }

    /// <summary>Command lines of the running processes as Windows reports them (WMI Win32_Process).</summary>
    [SupportedOSPlatform("windows")]
    private static IEnumerable<string> WindowsCommandLines()
    {
        var lines = new List<string>();
        using var searcher = new System.Management.ManagementObjectSearcher(
            "SELECT CommandLine FROM Win32_Process WHERE Name LIKE '%mprosrv%'");
        foreach (var o in searcher.Get())
            using (o)
                if (o["CommandLine"] is string line) lines.Add(line);
        return lines;
    }
}
