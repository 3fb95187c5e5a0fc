using System.Text.Json;
using Telvonex.Dalrofen.Dba.Core;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Maintenance;

/// <summary>
/// The single source of truth for an open maintenance window: one JSON marker beside the other
/// site state (<see cref="SiteStatePaths.StateDir"/>).
/// </summary>
/// <remarks>
/// <para>
/// The lease's Pid is the short-lived CLI's own, so a window is stale by its expiry alone, never
/// by whether that process is still alive.
/// </para>
/// <para>
/// Every method takes an optional <c>root</c>: the <c>%ProgramData%</c> root passed on to
/// <see cref="SiteStatePaths.StateDir"/>, so a test can point the marker at a temporary folder.
/// <see cref="DirectoryOverrideVariable"/> overrides the folder for the whole process.
/// </para>
/// </remarks>
public static class MaintenanceWindowStore
{
    /// <summary>Environment variable that, when set, replaces the marker's folder.</summary>
    public const string DirectoryOverrideVariable = "DALROFEN_MAINTENANCE_DIR";

    /// <summary>The marker's file name.</summary>
    public const string MarkerFileName = "maintenance-window.json";

    /// <summary>How long a window is leased for when no --max-duration is given.</summary>
    public static readonly TimeSpan DefaultDuration = TimeSpan.FromHours(4);

    /// <summary>
    /// Camel-case names, indented: the marker is read by people as well as by the program.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>The marker's full path.</summary>
    public static string MarkerPath(string? root = null)
    {
        // A root passed in is a test's own folder and wins over the process-wide override.
        var dir = root is null && Environment.GetEnvironmentVariable(DirectoryOverrideVariable) is { Length: > 0 } overridden
            ? overridden
            : SiteStatePaths.StateDir(root);
        return Path.Combine(dir, MarkerFileName);
    }

    /// <summary>
    /// The open window, or <c>null</c> when there is none. A half-written or unreadable marker
    /// also reads as <c>null</c>, so a poller never dies on it.
    /// </summary>
    public static MaintenanceLease? Read(string? root = null)
    {
        var path = MarkerPath(root);
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<MaintenanceLease>(File.ReadAllText(path), Json) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>True when the lease has expired: the window was neither renewed nor ended in time.</summary>
    public static bool IsStale(MaintenanceLease lease) => lease.Expired;

    /// <summary>
    /// Creates the marker only if none exists. Returns <c>false</c> when another window is
    /// already on file; this is the one guard against two runs stopping the cluster at once.
    /// </summary>
    /// <exception cref="UnauthorizedAccessException">The site-state folder may not be written.</exception>
    public static async Task<bool> TryCreateAsync(MaintenanceLease lease, string? root = null)
    {
        var path = MarkerPath(root);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The content is written to a private temp file first and then moved without overwrite,
        // so the marker appears complete or not at all, and only one of two racing runs wins.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(lease, Json));
        try
        {
            File.Move(temp, path, overwrite: false);
            return true;
        }
        catch (IOException) when (File.Exists(path))
        {
            File.Delete(temp);
            return false;
        }
    }

    /// <summary>Rewrites the marker of the window already open (renew, services recorded).</summary>
    public static async Task WriteAsync(MaintenanceLease lease, string? root = null)
    {
        var path = MarkerPath(root);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(lease, Json));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Deletes the marker only if it is still stale when looked at now, so a window opened since
    /// the caller's read is left alone. No marker counts as success.
    /// </summary>
    public static bool TryDeleteStale(out string? error, string? root = null)
    {
        error = null;
        var lease = Read(root);
        if (lease is null || !IsStale(lease)) return true;
        return TryDelete(MarkerPath(root), out error);
    }

    /// <summary>Removes the marker, whatever it holds. No marker counts as success.</summary>
    public static bool TryClear(string? root, out string? error) => TryDelete(MarkerPath(root), out error);

    private static bool TryDelete(string path, out string? error)
    {
        error = null;
        try
        {
            File.Delete(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = ex.Message;
            return false;
        }
    }
}
