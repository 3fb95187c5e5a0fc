using System.ServiceProcess;
using Telvonex.Dalrofen.Dba.Infrastructure.Schema;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Maintenance;

/// <summary>
/// Stops, starts and queries the Windows services a maintenance window takes down, through
/// <see cref="ServiceController"/>. Windows only: elsewhere every service reads as not installed,
/// so a stop changes nothing and a start fails.
/// </summary>
public static class WindowsServiceManager
{
    /// <summary>How long a stop or start may take before it is reported as failed.</summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    /// <summary>Whether a service is installed, and whether it is running.</summary>
    public sealed record ServiceState(bool Exists, bool Running);

    /// <summary>The service's current state; a service that is not installed is neither.</summary>
    public static Task<ServiceState> QueryAsync(string name) => Task.Run(() =>
    {
        var status = StatusOf(name);
        return new ServiceState(status is not null, status == ServiceControllerStatus.Running);
    });

    /// <summary>
    /// Stops a service and waits for it. A service that is not installed or already stopped is
    /// Ok without Changed, so nobody starts it again later.
    /// </summary>
    public static Task<SchemaUpdate.ServiceChange> StopAsync(string name) => Task.Run(() =>
    {
        var status = StatusOf(name);
        if (status is null) return new SchemaUpdate.ServiceChange(true, false, "not installed");
        if (status == ServiceControllerStatus.Stopped) return new SchemaUpdate.ServiceChange(true, false, "already stopped");
        return Change(name, ServiceControllerStatus.Stopped, sc => sc.Stop(), "stopped");
    });

    /// <summary>Starts a service and waits for it to run. A running service is Ok without Changed.</summary>
    public static Task<SchemaUpdate.ServiceChange> StartAsync(string name) => Task.Run(() =>
    {
        var status = StatusOf(name);
        if (status is null) return new SchemaUpdate.ServiceChange(false, false, "not installed");
        if (status == ServiceControllerStatus.Running) return new SchemaUpdate.ServiceChange(true, false, "already running");
        return Change(name, ServiceControllerStatus.Running, sc => sc.Start(), "started");
    });

    /// <summary>The service's status, or null when it is not installed (or not on Windows).</summary>
    private static ServiceControllerStatus? StatusOf(string name)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var sc = new ServiceController(name);
            return sc.Status;
        }
        catch (InvalidOperationException)
        {
            // ServiceController reports an unknown service name when its status is first read.
            return null;
        }
    }

    private static SchemaUpdate.ServiceChange Change(
        string name, ServiceControllerStatus target, Action<ServiceController> request, string done)
    {
        try
        {
            using var sc = new ServiceController(name);
            request(sc);
            try
            {
                sc.WaitForStatus(target, Timeout);
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                // The request was made, so the service did change; it just has not finished.
                return new SchemaUpdate.ServiceChange(false, true, $"did not reach {target} within {Timeout.TotalSeconds:0}s");
            }
            return new SchemaUpdate.ServiceChange(true, true, done);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return new SchemaUpdate.ServiceChange(false, false, ex.InnerException?.Message ?? ex.Message);
        }
    }
}
