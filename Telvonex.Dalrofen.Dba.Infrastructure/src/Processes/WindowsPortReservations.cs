using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Processes;

/// <summary>
/// The TCP port exclusion ranges Windows keeps (<c>netsh int ipv4 show excludedportrange</c>).
/// Hyper-V, WSL and WinNAT reserve ranges dynamically, and a broker whose port falls inside one
/// cannot bind. A persistent, administered single-port exclusion is the claim this tool makes for
/// a broker port so WinNAT leaves it alone. Reserving and releasing need Administrator.
/// </summary>
public static class WindowsPortReservations
{
    /// <summary>One excluded range, inclusive. Administered ranges are the persistent ones an
    /// administrator added (marked '*' by netsh); the rest were taken dynamically.</summary>
    public sealed record ExcludedRange(int Start, int End, bool Administered)
    {
        public bool Contains(int port) => port >= Start && port <= End;
    }

    /// <summary>Where a port stands against the excluded ranges.</summary>
    public enum ReservationKind
    {
        /// <summary>In no excluded range: the broker binds it.</summary>
        Free,
        /// <summary>In an administered (persistent) range: claimed for the broker.</summary>
        ReservedForDalrofen,
        /// <summary>In a dynamic range Windows took for itself: the broker cannot bind it.</summary>
        ExcludedOther,
    }

    private static readonly Regex RangeLine = new(@"^\s*(?<start>\d+)\s+(?<end>\d+)\s*(?<star>\*)?\s*$", RegexOptions.Compiled);

    /// <summary>
    /// The current TCP exclusion ranges. Empty when netsh cannot be run or answers nothing, so a
    /// caller on any system simply finds nothing to warn about.
    /// </summary>
    public static IReadOnlyList<ExcludedRange> GetExcludedTcpRanges()
    {
        var (ok, output) = RunNetsh("int ipv4 show excludedportrange protocol=tcp");
        return ok ? ParseExcludedRanges(output) : Array.Empty<ExcludedRange>();
    }

    /// <summary>Reads the "Start Port / End Port" table; a trailing '*' marks an administered range.</summary>
    public static List<ExcludedRange> ParseExcludedRanges(string output)
    {
        var ranges = new List<ExcludedRange>();
        foreach (var line in output.Split('\n'))
        {
            var m = RangeLine.Match(line.TrimEnd('\r'));
            if (m.Success)
                ranges.Add(new ExcludedRange(int.Parse(m.Groups["start"].Value), int.Parse(m.Groups["end"].Value),
                    m.Groups["star"].Success));
        }
        return ranges;
    }

    /// <summary>
    /// A port inside an administered range counts as claimed, even when a dynamic range overlaps
    /// it; otherwise inside a dynamic range it is taken; otherwise free.
    /// </summary>
    public static ReservationKind Classify(int port, IEnumerable<ExcludedRange> ranges)
    {
        var hits = ranges.Where(r => r.Contains(port)).ToList();
        if (hits.Any(r => r.Administered)) return ReservationKind.ReservedForDalrofen;
        return hits.Count > 0 ? ReservationKind.ExcludedOther : ReservationKind.Free;
    }

    /// <summary>True when Windows took the port dynamically, so a broker cannot bind it.</summary>
    public static bool IsDynamicallyReserved(int port, IEnumerable<ExcludedRange> ranges) =>
        Classify(port, ranges) == ReservationKind.ExcludedOther;

    /// <summary>
    /// Adds a persistent single-port exclusion for each port. WinNAT is stopped first, because a
    /// port it holds dynamically cannot be excluded, and started again afterwards. Returns whether
    /// every port was reserved, and the log of what was run.
    /// </summary>
    public static (bool Success, string Summary) ReservePorts(IEnumerable<int> ports)
    {
        var log = new StringBuilder();
        var ok = true;
        Run("net", "stop winnat", log);
        // Read once: each add below claims only its own (distinct) port, so no later answer changes.
        var ranges = GetExcludedTcpRanges();
        foreach (var port in ports.Where(p => p > 0).Distinct())
        {
            // Already claimed ports are left as they are; adding them again would fail.
            if (Classify(port, ranges) == ReservationKind.ReservedForDalrofen)
            {
                log.AppendLine($"port {port}: already reserved");
                continue;
            }
            ok &= Run("netsh", $"int ipv4 add excludedportrange protocol=tcp startport={port} numberofports=1 store=persistent", log);
        }
        Run("net", "start winnat", log);
        return (ok, log.ToString().TrimEnd());
    }

    /// <summary>Deletes the persistent single-port exclusion of each port, bouncing WinNAT like <see cref="ReservePorts"/>.</summary>
    public static (bool Success, string Summary) ReleasePorts(IEnumerable<int> ports)
    {
        var log = new StringBuilder();
        var ok = true;
        Run("net", "stop winnat", log);
        foreach (var port in ports.Where(p => p > 0).Distinct())
            ok &= Run("netsh", $"int ipv4 delete excludedportrange protocol=tcp startport={port} numberofports=1 store=persistent", log);
        Run("net", "start winnat", log);
        return (ok, log.ToString().TrimEnd());
    }

    private static bool Run(string tool, string arguments, StringBuilder log)
    {
        var (ok, output) = RunTool(tool, arguments);
        log.AppendLine($"{tool} {arguments}: {(ok ? "ok" : "FAILED")} {output.Trim()}".TrimEnd());
        return ok;
    }

    /// <summary>Runs <c>netsh</c> with <paramref name="arguments"/>: exit code 0, and stdout then stderr.</summary>
    internal static (bool Success, string Output) RunNetsh(string arguments) => RunTool("netsh", arguments);

    private static (bool Success, string Output) RunTool(string tool, string arguments)
    {
        try
        {
            var psi = new ProcessStartInfo(tool, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(psi);
            if (process == null) return (false, "could not start " + tool);
            var stderr = process.StandardError.ReadToEndAsync();
            var stdout = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(30_000)) return (false, tool + " timed out");
            return (process.ExitCode == 0, stdout + stderr.Result);
        }
        catch (Exception ex)
        {
            // No such tool on this system (netsh off Windows without the stand-in).
            return (false, ex.Message);
        }
    }
}
