using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Telvonex.Dalrofen.Dba.Core;

namespace Telvonex.Dalrofen.Dba.Tests.Jobs;

/// <summary>
/// A stand-in site for running <c>dalrofen-dba</c> the way a user does: lays the site out with
/// stubs/openedge/make-site, hands its values to the program as the workstation-local site file in
/// the state folder (where first-run setup leaves them, and where every <c>--save</c> merges), and runs
/// the program's own executable as a child process, as stubs/dalrofen-dba does. Disposing stops the
/// site's brokers, puts back whatever site file stood there before and removes the folder.
/// </summary>
public sealed class CliSite : IDisposable
{
    private static readonly string ToolDir = Path.Combine(AppContext.BaseDirectory, "installed-tool");
    private readonly SiteFileAside _aside = new();

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "dalrofen-job-" + Guid.NewGuid().ToString("N")[..8]);
    public string Data => Path.Combine(Root, "data");
    public string Backups => Path.Combine(Root, "backups");
    public string State => Path.Combine(Root, "state");
    public int PortBase { get; }

    public CliSite(string? extraArgs = null)
    {
        PortBase = FreePortBase();
        var make = Path.Combine(StandInSite.RepoRoot, "stubs", "openedge", "make-site");
        StandInSite.Run("python3", $"\"{make}\" \"{Root}\" --port-base {PortBase} {extraArgs}");
        Directory.CreateDirectory(State);
        File.Copy(Path.Combine(Root, "config", "appsettings.json"), SiteFileAside.Path, overwrite: true);
    }

    /// <summary>Runs the program with the given words; stdin is empty, so nothing is prompted.</summary>
    public CliResult Run(params string[] args) => RunWith(null, args);

    public CliResult RunWith(IDictionary<string, string>? env, params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(ToolDir, "dalrofen-dba"))
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            UseShellExecute = false, WorkingDirectory = Root,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["DALROFEN_DBA_DBUSER"] = "dba";
        psi.Environment["DALROFEN_DBA_DBPASSWORD"] = "dba-stand-in";
        psi.Environment["PATH"] = Path.Combine(StandInSite.RepoRoot, "stubs", "windows") + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.Environment["NETSH_STUB_DIR"] = Path.Combine(State, "netsh");
        psi.Environment["SCHTASKS_STUB_DIR"] = Path.Combine(State, "schtasks");
        psi.Environment["DALROFEN_MAINTENANCE_DIR"] = Path.Combine(State, "maintenance");
        psi.Environment["DALROFEN_SCHEMA_UPDATE_DIR"] = Path.Combine(State, "schema-update");
        psi.Environment["NO_COLOR"] = "1";
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        p.StandardInput.Close();
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(180_000)) { p.Kill(true); throw new TimeoutException(string.Join(' ', args)); }
        return new CliResult(p.ExitCode, stdout.Result, stderr.Result);
    }

    public void Dispose()
    {
        // The stand-in brokers are daemons: stop every process started for this site.
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(dir), out var pid) || pid == Environment.ProcessId) continue;
            try
            {
                if (File.ReadAllText(Path.Combine(dir, "cmdline")).Contains(Root))
                    Process.GetProcessById(pid).Kill(true);
            }
            catch { /* gone already */ }
        }
        _aside.Dispose();
        try { Directory.Delete(Root, true); } catch { }
    }

    private static int FreePortBase()
    {
        // Twelve ports from the base on (4GL at base+i, SQL at base+100+i) must be free.
        for (var attempt = 0; attempt < 50; attempt++)
        {
            var b = Random.Shared.Next(200, 480) * 100;
            if (Enumerable.Range(0, 6).All(i => Free(b + i) && Free(b + 100 + i))) return b;
        }
        throw new InvalidOperationException("no free port range");
    }

    private static bool Free(int port)
    {
        try { var l = new TcpListener(IPAddress.Loopback, port); l.Start(); l.Stop(); return true; }
        catch (SocketException) { return false; }
    }
}

/// <summary>
/// Sets the machine's workstation-local site file aside while a test uses its own site (one left by
/// stubs/dalrofen-dba would otherwise be read instead); disposing puts back what stood there.
/// </summary>
public sealed class SiteFileAside : IDisposable
{
    public static readonly string Path = SiteStatePaths.LocalOverlayPath();
    private readonly string? _before = File.Exists(Path) ? File.ReadAllText(Path) : null;

    public SiteFileAside()
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        File.Delete(Path);
    }

    public void Dispose()
    {
        if (_before is null) File.Delete(Path);
        else File.WriteAllText(Path, _before);
    }
}

/// <summary>What one run of the program left: its exit code and both streams.</summary>
public sealed record CliResult(int Exit, string Out, string Err)
{
    public string All => Out + Err;
}
