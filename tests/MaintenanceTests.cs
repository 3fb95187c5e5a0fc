/*
 * Tests MaintenanceWindowStore directly under a temporary root that is created for each test
 * instance and deleted on dispose. The Lease helper builds a lease that began an hour ago and
 * expires after a chosen span, so a negative span gives a window that has already expired. The
 * tests cover creating a window only once, telling a stale window from a live one, deleting only a
 * stale one, rewriting with WriteAsync, clearing, and reading a damaged marker file.
 */
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Infrastructure.Maintenance;

namespace Telvonex.Dalrofen.Dba.Tests;

/// <summary>
/// The maintenance window marker: one window at a time, staleness by expiry, and a stale delete
/// that never removes a live window. Each test keeps its marker under its own temporary root.
/// </summary>
public sealed class MaintenanceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory under the system temp folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("ef-window-").FullName;

    /// <summary>
    /// The recursive delete also removes the marker and the state folders the store created.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Owner, process id, host and start time are fixed, so only the reason and expiry vary. Every
    /// lease lists databases inc and exd and no services.
    /// </summary>
    private static MaintenanceLease Lease(string reason, TimeSpan expiresIn) => new(
        "CORP\\ops", 4242, "DB01", reason, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow + expiresIn,
        ["inc", "exd"], []);

    [Fact]
    public async Task Only_the_first_of_two_windows_is_created_and_the_marker_keeps_it()
    {
        Assert.True(await MaintenanceWindowStore.TryCreateAsync(Lease("first", TimeSpan.FromHours(1)), _root));
        // Both leases are live, but the marker from the first makes the second create fail.
        Assert.False(await MaintenanceWindowStore.TryCreateAsync(Lease("second", TimeSpan.FromHours(1)), _root));

        var onFile = MaintenanceWindowStore.Read(_root);
        Assert.Equal("first", onFile!.Reason);
        Assert.Equal(["inc", "exd"], onFile.Databases);
        // The marker sits under the state directory for the given root.
        Assert.StartsWith(SiteStatePaths.StateDir(_root), MaintenanceWindowStore.MarkerPath(_root));
        // Only one file is in the marker's folder, so the refused create left nothing behind.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(MaintenanceWindowStore.MarkerPath(_root))!));
    }

    [Theory]
    [InlineData(-1, true, false)]   // expired: deleted, so a new window can be taken
    [InlineData(30, true, true)]    // live: left alone, although the delete "succeeds"
    public async Task A_stale_delete_removes_only_an_expired_window(int minutesLeft, bool ok, bool stillThere)
    {
        // -1 minute gives an expired lease and 30 minutes a live one.
        var lease = Lease("work", TimeSpan.FromMinutes(minutesLeft));
        await MaintenanceWindowStore.TryCreateAsync(lease, _root);

        // IsStale is true exactly when the expiry has passed.
        Assert.Equal(minutesLeft < 0, MaintenanceWindowStore.IsStale(MaintenanceWindowStore.Read(_root)!));
        // TryDeleteStale returns true with no error in both cases. Only whether the marker still
        // exists afterwards shows if it was removed.
        Assert.Equal(ok, MaintenanceWindowStore.TryDeleteStale(out var error, _root));
        Assert.Null(error);
        Assert.Equal(stillThere, MaintenanceWindowStore.Read(_root) is not null);
    }

    [Fact]
    public async Task Renewing_rewrites_the_open_window_and_clearing_ends_it()
    {
        // The lease has been expired for five minutes before the rewrite.
        var lease = Lease("work", TimeSpan.FromMinutes(-5));
        await MaintenanceWindowStore.TryCreateAsync(lease, _root);

        // WriteAsync replaces the existing marker, where TryCreateAsync would refuse. Here it
        // moves the expiry two hours ahead and names one service.
        await MaintenanceWindowStore.WriteAsync(lease with { ExpiresUtc = DateTimeOffset.UtcNow.AddHours(2), Services = ["Mtume"] }, _root);
        var renewed = MaintenanceWindowStore.Read(_root)!;
        Assert.False(renewed.Expired);
        Assert.Equal(["Mtume"], renewed.Services);

        // After clearing there is no marker, so a create succeeds again even with the expired
        // lease.
        Assert.True(MaintenanceWindowStore.TryClear(_root, out _));
        Assert.Null(MaintenanceWindowStore.Read(_root));
        Assert.True(await MaintenanceWindowStore.TryCreateAsync(lease, _root));
    }

    [Fact]
    public void A_damaged_marker_reads_as_no_window()
    {
        var path = MaintenanceWindowStore.MarkerPath(_root);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The truncated JSON cannot be parsed.
        File.WriteAllText(path, "{ \"owner\": ");

        // An unparseable marker reads as null, the same as no window, rather than throwing.
        Assert.Null(MaintenanceWindowStore.Read(_root));
    }
}
