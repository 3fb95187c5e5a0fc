namespace Telvonex.Dalrofen.Dba.Core.Models;

/// <summary>
/// What a piece of storage is, from the utility's own report of the database.
/// </summary>
public enum ExtentType
{
    /// <summary>
    /// An extent the report does not put in one of the named kinds falls under Other.
    /// </summary>
    BeforeImage,
    Data,
    AfterImage,
    TransactionLog,
    Other
}

/// <summary>
/// Records where a discovered folder or setting came from, so a wrong path can be traced back to
/// its origin.
/// </summary>
public enum DiscoverySource
{
    Unknown,
    Registry,
    EnvironmentVariable,
    WellKnownPath,
    Manual,
    MarkerFile,
    Configured
}

/// <summary>
/// Application is a Dalrofen shortcut and Dba is one for this tool, matching the setup shortcuts
/// choice.
/// </summary>
public enum ShortcutKind
{
    Application,
    Dba
}

/// <summary>
/// Online runs while people are working; Offline stops the databases first, as the backup choices
/// describe.
/// </summary>
public enum BackupType
{
    Online,
    Offline
}

public enum BrokerType
{
    FourGL,
    SQL,
    Both
}
