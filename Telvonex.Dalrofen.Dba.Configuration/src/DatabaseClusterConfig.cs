using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telvonex.Dalrofen.Dba.Configuration;

/// <summary>
/// Database cluster configuration.
/// </summary>
public class DatabaseClusterConfig
{
    /// <summary>Machine hostname that Dalrofen 4GL clients connect to.</summary>
    [JsonPropertyName("host")]
    public string Host { get; set; } = string.Empty;

    /// <summary>Max simultaneous users per database server (-n parameter).</summary>
    [JsonPropertyName("users")]
    public int Users { get; set; } = 30;

    /// <summary>Include a broker server as the second server in each pair.</summary>
    [JsonPropertyName("secondaryBroker")]
    public bool SecondaryBroker { get; set; } = true;

    /// <summary>
    /// Optional server type for the primary server; null when not configured.
    /// </summary>
    [JsonPropertyName("primaryServerType")]
    public string? PrimaryServerType { get; set; }

    /// <summary>Broker reserve connection count per DB pair.</summary>
    [JsonPropertyName("secondaryReserve")]
    public int SecondaryReserve { get; set; } = 5;

    /// <summary>Broker -Mpb value.</summary>
    [JsonPropertyName("secondaryMpb")]
    public int SecondaryMpb { get; set; } = 5;

    /// <summary>Broker -Ma value.</summary>
    [JsonPropertyName("secondaryMa")]
    public int SecondaryMa { get; set; } = 1;

    /// <summary>Per-database definitions keyed by database name.</summary>
    [JsonPropertyName("databases")]
    public Dictionary<string, DatabaseConfig> Databases { get; set; } = new();
}

/// <summary>
/// Per-database startup parameters.
/// </summary>
public class DatabaseConfig
{
    /// <summary>Human-readable description.</summary>
    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>4GL client port.</summary>
    [JsonPropertyName("fourGLPort")]
    public int FourGLPort { get; set; }

    /// <summary>SQL/ODBC access port.</summary>
    [JsonPropertyName("sqlPort")]
    public int SqlPort { get; set; }

    /// <summary>Direct path to this database's .db file.</summary>
    [JsonPropertyName("dbPath")]
    public string? DbPath { get; set; }

    /// <summary>Override for global Users (maps to -n).</summary>
    [JsonPropertyName("users")]
    public int? Users { get; set; }

    /// <summary>Broker parameters for 4GL traffic.</summary>
    [JsonPropertyName("broker")]
    public BrokerConfigData? Broker { get; set; }

    /// <summary>Broker parameters for SQL traffic.</summary>
    [JsonPropertyName("sqlBroker")]
    public BrokerConfigData? SqlBroker { get; set; }

    /// <summary>Per-database server type override.</summary>
    [JsonPropertyName("primaryServerType")]
    public string? PrimaryServerType { get; set; }

    /// <summary>Manual sequence override for staged startups.</summary>
    [JsonPropertyName("order")]
    public int? Order { get; set; }
}

/// <summary>
/// Broker tuning parameters for a database.
/// </summary>
public class BrokerConfigData
{
    /// <summary>
    /// Every broker field is nullable: null means the key was absent from the JSON.
    /// </summary>
    [JsonPropertyName("maxUsers")]
    public int? MaxUsers { get; set; }

    /// <summary>
    /// These sizes are plain integers; no range is checked here, so zero or negative values are
    /// read as given.
    /// </summary>
    [JsonPropertyName("maxServers")]
    public int? MaxServers { get; set; }

    [JsonPropertyName("maxBrokerServers")]
    public int? MaxBrokerServers { get; set; }

    [JsonPropertyName("maxClientsPerServer")]
    public int? MaxClientsPerServer { get; set; }

    [JsonPropertyName("serverIncrement")]
    public int? ServerIncrement { get; set; }

    /// <summary>
    /// Units for these sizes are not set by this class.
    /// </summary>
    [JsonPropertyName("bufferPoolSize")]
    public int? BufferPoolSize { get; set; }

    [JsonPropertyName("lockTableSize")]
    public int? LockTableSize { get; set; }

    [JsonPropertyName("spinCount")]
    public int? SpinCount { get; set; }

    [JsonPropertyName("tableRangeSize")]
    public int? TableRangeSize { get; set; }

    [JsonPropertyName("indexRangeSize")]
    public int? IndexRangeSize { get; set; }

    [JsonPropertyName("biBufs")]
    public int? BiBufs { get; set; }

    [JsonPropertyName("appMemory")]
    public int? AppMemory { get; set; }

    [JsonPropertyName("procedureCache")]
    public int? ProcedureCache { get; set; }

    /// <summary>
    /// The code-page fields are free text strings and are read without any check.
    /// </summary>
    [JsonPropertyName("tempDirectory")]
    public string? TempDirectory { get; set; }

    [JsonPropertyName("cpInternal")]
    public string? CpInternal { get; set; }

    [JsonPropertyName("cpStream")]
    public string? CpStream { get; set; }

    [JsonPropertyName("cpColl")]
    public string? CpColl { get; set; }

    [JsonPropertyName("cpCase")]
    public string? CpCase { get; set; }

    /// <summary>
    /// A per-broker server type; it sits alongside the per-database and cluster primaryServerType
    /// settings, and this class alone sets no precedence among them.
    /// </summary>
    [JsonPropertyName("serverType")]
    public string? ServerType { get; set; }
}
