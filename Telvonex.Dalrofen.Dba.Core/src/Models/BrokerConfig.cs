/*
 * Holds one broker's settings, with literal defaults for connection limits, network, memory, temp
 * directory and code pages. It also has an extension that turns the BrokerType enum into the
 * server type argument text. Each property is set on its own, and no property's value is derived
 * from another.
 */
namespace Telvonex.Dalrofen.Dba.Core.Models;

/// <summary>Configuration for a single database broker.</summary>
public class BrokerConfig
{
    /// <summary>
    /// ToServerTypeArg maps this to "4GL", "SQL" or "BOTH", and any enum value without its own case
    /// also becomes "BOTH".
    /// </summary>
    public BrokerType ServerType { get; set; }

    // Connection limits
    public int MaxUsers { get; set; } = 35;
    public int MaxServers { get; set; } = 15;
    public int MaxBrokerServers { get; set; } = 9;
    public int MaxClientsPerServer { get; set; } = 4;
    public int ServerIncrement { get; set; } = 1;

    // Network
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 50900;
    public string NetworkProtocol { get; set; } = "TCP";

    // Memory / cache
    public int BufferPoolSize { get; set; } = 50000;
    public int LockTableSize { get; set; } = 50000;
    public int SpinCount { get; set; } = 1;
    public int TableRangeSize { get; set; } = 1000;
    public int IndexRangeSize { get; set; } = 2000;
    public int BiBufs { get; set; } = 20;
    public int AppMemory { get; set; } = 256;
    public int ProcedureCache { get; set; } = 100;

    // Temp
    public string TempDirectory { get; set; } = string.Empty;

    // Code pages
    public string CpInternal { get; set; } = "ISO8859-1";
    /// <summary>
    /// This defaults to the same code page as CpInternal, but the two are set separately.
    /// </summary>
    public string CpStream { get; set; } = "ISO8859-1";
    public string CpColl { get; set; } = "Basic";
    public string CpCase { get; set; } = "Basic";
}

/// <summary>Extension methods for BrokerType.</summary>
public static class BrokerTypeExtensions
{
    /// <summary>Maps <see cref="BrokerType"/> to its server type argument value.</summary>
    public static string ToServerTypeArg(this BrokerType type) => type switch
    {
        BrokerType.FourGL => "4GL",
        BrokerType.SQL => "SQL",
        BrokerType.Both => "BOTH",
        _ => "BOTH"
    };
}
