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
    [JsonPropertyName("secondary_broker")]
    public bool SecondaryBroker { get; set; } = true;

    /// <summary>
    /// Optional server type for the primary server; null when not configured.
    /// </summary>
    [JsonPropertyName("primary_server_type")]
    public string? PrimaryServerType { get; set; }

    /// <summary>Broker reserve connection count per DB pair.</summary>
    [JsonPropertyName("secondary_reserve")]
    public int SecondaryReserve { get; set; } = 5;

    /// <summary>Broker -Mpb value.</summary>
    [JsonPropertyName("secondary_mpb")]
    public int SecondaryMpb { get; set; } = 5;

    /// <summary>Broker -Ma value.</summary>
    [JsonPropertyName("secondary_ma")]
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
    [JsonPropertyName("4gl_port")]
    public int FourGLPort { get; set; }

    /// <summary>SQL/ODBC access port.</summary>
    [JsonPropertyName("sql_port")]
    public int SqlPort { get; set; }

    /// <summary>Direct path to this database's .db file.</summary>
    [JsonPropertyName("db_path")]
    public string? DbPath { get; set; }

    /// <summary>Override for global Users (maps to -n).</summary>
    [JsonPropertyName("users")]
    public int? Users { get; set; }

    /// <summary>Broker parameters for 4GL traffic.</summary>
    [JsonPropertyName("broker")]
    public BrokerConfigData? Broker { get; set; }

    /// <summary>Broker parameters for SQL traffic.</summary>
    [JsonPropertyName("sql_broker")]
    public BrokerConfigData? SqlBroker { get; set; }

    /// <summary>Per-database server type override.</summary>
    [JsonPropertyName("primary_server_type")]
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
    [JsonPropertyName("max_users")]
    public int? MaxUsers { get; set; }

    /// <summary>
    /// These sizes are plain integers; no range is checked here, so zero or negative values are
    /// read as given.
    /// </summary>
    [JsonPropertyName("max_servers")]
    public int? MaxServers { get; set; }

    [JsonPropertyName("max_broker_servers")]
    public int? MaxBrokerServers { get; set; }

    [JsonPropertyName("max_clients_per_server")]
    public int? MaxClientsPerServer { get; set; }

    [JsonPropertyName("server_increment")]
    public int? ServerIncrement { get; set; }

    /// <summary>
    /// Units for these sizes are not set by this class.
    /// </summary>
    [JsonPropertyName("buffer_pool_size")]
    public int? BufferPoolSize { get; set; }

    [JsonPropertyName("lock_table_size")]
    public int? LockTableSize { get; set; }

    [JsonPropertyName("spin_count")]
    public int? SpinCount { get; set; }

    [JsonPropertyName("table_range_size")]
    public int? TableRangeSize { get; set; }

    [JsonPropertyName("index_range_size")]
    public int? IndexRangeSize { get; set; }

    [JsonPropertyName("bi_bufs")]
    public int? BiBufs { get; set; }

    [JsonPropertyName("app_memory")]
    public int? AppMemory { get; set; }

    [JsonPropertyName("procedure_cache")]
    public int? ProcedureCache { get; set; }

    /// <summary>
    /// The code-page fields are free text strings and are read without any check.
    /// </summary>
    [JsonPropertyName("temp_directory")]
    public string? TempDirectory { get; set; }

    [JsonPropertyName("cp_internal")]
    public string? CpInternal { get; set; }

    [JsonPropertyName("cp_stream")]
    public string? CpStream { get; set; }

    [JsonPropertyName("cp_coll")]
    public string? CpColl { get; set; }

    [JsonPropertyName("cp_case")]
    public string? CpCase { get; set; }

    /// <summary>
    /// A per-broker server type; it sits alongside the per-database and cluster primary_server_type
    /// settings, and this class alone sets no precedence among them.
    /// </summary>
    [JsonPropertyName("server_type")]
    public string? ServerType { get; set; }
}
