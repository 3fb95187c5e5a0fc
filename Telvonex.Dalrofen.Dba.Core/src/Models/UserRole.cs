namespace Telvonex.Dalrofen.Dba.Core.Models;

/// <summary>
/// Numeric values follow declaration order, and numeric DALROFEN_DBA_ROLE values resolve through
/// them, so reordering members changes which role a number selects.
/// </summary>
public enum UserRole
{
    /// <summary>Client — support-only access. Can diagnose but cannot modify anything.</summary>
    Client,

    /// <summary>Developer — full access except lifecycle, backup/restore, credential, user, firewall, ODBC, port, schedule and maintenance changes.</summary>
    Dev,

    /// <summary>Administrator — full unrestricted access.</summary>
    Admin,

    /// <summary>Operator — on-call engineer. Can control the DB instance (start/stop/restart, backups)
    /// and read all status/logs, but cannot change setup, credentials, users, firewall, or schedule.</summary>
    Operator
}
