/*
 * Describes one database: its base path, ports, broker settings, files and the Order that
 * StartupOrder sorts on. The derived paths add extensions to DbPath and return an empty string
 * when DbPath is blank, so callers never get a bare ".db".
 */
namespace Telvonex.Dalrofen.Dba.Core.Models;

/// <summary>
/// One entry per database.
/// </summary>
public class DatabaseInstance
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Base path of the database, without extension.
    /// </summary>
    public string DbPath { get; set; } = string.Empty;
    public int FourGLPort { get; set; }
    public int SqlPort { get; set; }
    public BrokerConfig BrokerConfig { get; set; } = new();
    /// <summary>
    /// When null, no separate SQL broker configuration is set.
    /// </summary>
    public BrokerConfig? SqlBrokerConfig { get; set; }
    public string BrokerPfPath { get; set; } = string.Empty;
    public string LogFilePath { get; set; } = string.Empty;
    public int Order { get; set; }

    public string DataDirectory => string.IsNullOrWhiteSpace(DbPath) ? string.Empty : (Path.GetDirectoryName(DbPath) ?? string.Empty);
    public string DbFilePath => string.IsNullOrWhiteSpace(DbPath) ? string.Empty : DbPath + ".db";
    public string StructurePath => string.IsNullOrWhiteSpace(DbPath) ? string.Empty : DbPath + ".st";
}
