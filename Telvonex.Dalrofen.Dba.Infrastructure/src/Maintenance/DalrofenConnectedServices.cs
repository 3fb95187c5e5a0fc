namespace Telvonex.Dalrofen.Dba.Infrastructure.Maintenance;

/// <summary>
/// The Windows services that hold connections to the Dalrofen databases, and so are stopped
/// for a schema update when no --services is given.
/// </summary>
public static class DalrofenConnectedServices
{
    /// <summary>Telvonex Sync, DalrofenSync, Mtume and the gRPC bridge.</summary>
    public static readonly IReadOnlyList<string> Default =
        ["Telvonex Sync", "DalrofenSync", "Mtume", "Dalrofen gRPC Bridge"];
}
