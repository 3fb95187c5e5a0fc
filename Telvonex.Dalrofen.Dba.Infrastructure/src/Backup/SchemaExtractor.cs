using System.Text;
using Microsoft.Extensions.Logging;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Schema;

namespace Telvonex.Dalrofen.Dba.Infrastructure.Backup;

/// <summary>
/// Reads the live schema of the site's databases into <c>.df</c> files: each database is dumped
/// through <c>prodict/dump_df.p</c> (<see cref="DfDumper"/>) to <c>&lt;outputDir&gt;/&lt;db&gt;/&lt;db&gt;.df</c>,
/// or, split per table, to one <c>&lt;outputDir&gt;/&lt;db&gt;/&lt;table&gt;.df</c> per table.
/// A database whose broker does not answer is read single-user from its files on disk
/// (method <c>singleuser-ro</c>), which is possible only while it is stopped.
/// </summary>
public class SchemaExtractor
{
    /// <summary>The method of a dump taken over the database's 4GL broker.</summary>
    public const string BrokerMethod = "dump_df";

    /// <summary>The method of a dump read single-user from the database files.</summary>
    public const string SingleUserMethod = "singleuser-ro";

    private readonly ILogger<SchemaExtractor> _logger;
    private readonly DalrofenEnvironment _env;
    private readonly DatabaseCluster _cluster;
    private readonly CredentialResolver _credentials;

    public SchemaExtractor(
        ILogger<SchemaExtractor> logger,
        DalrofenEnvironment env,
        DatabaseCluster cluster,
        CredentialResolver credentials)
    {
        _logger = logger;
        _env = env;
        _cluster = cluster;
        _credentials = credentials;
    }

    /// <summary>
    /// Extracts every configured database in start-up order, or only those named in
    /// <paramref name="only"/> (names that are not configured are not reported).
    /// </summary>
    public async Task<SchemaExtractResult> ExtractAllAsync(
        string outputDir, IReadOnlyCollection<string>? only = null, bool perTable = false)
    {
        var databases = new List<DatabaseExtractResult>();
        // One credential serves every database, so it is resolved once for the run.
        var login = await _credentials.ResolveAsync();
        foreach (var db in _cluster.StartupOrder()
                     .Where(d => only is null || only.Contains(d.Name, StringComparer.OrdinalIgnoreCase)))
        {
            databases.Add(await ExtractAsync(db, outputDir, perTable, login));
        }

        return new SchemaExtractResult
        {
            OutputRoot = outputDir,
            Databases = databases,
            Success = databases.All(d => d.Success),
        };
    }

    /// <summary>Extracts one database's schema under <c>&lt;outputDir&gt;/&lt;db&gt;</c>.</summary>
    public async Task<DatabaseExtractResult> ExtractDatabaseAsync(string db, string outputDir, bool perTable = false)
    {
        var inst = _cluster.Databases.GetValueOrDefault(db);
        if (inst is null)
            return new DatabaseExtractResult { DatabaseName = db, Error = "not a database on this site" };

        return await ExtractAsync(inst, outputDir, perTable, await _credentials.ResolveAsync());
    }

    private async Task<DatabaseExtractResult> ExtractAsync(
        DatabaseInstance inst, string outputDir, bool perTable, (string User, string Password) login)
    {
        var target = ClientHost.TargetFor(_env, _cluster, inst, login.User, login.Password);

        var dbDir = Path.Combine(outputDir, inst.Name);
        var dumpPath = Path.Combine(dbDir, inst.Name + ".df");
        var method = BrokerMethod;
        var dump = await DfDumper.DumpAsync(target, dumpPath);
        // The broker did not answer: a stopped database can still be read from its files.
        if (!dump.Success && File.Exists(target.PhysicalPath + ".db"))
        {
            _logger.LogInformation("{Db}: broker dump failed ({Detail}); reading single-user", inst.Name, dump.Detail);
            method = SingleUserMethod;
            dump = await DfDumper.DumpAsync(target, dumpPath, singleUser: true);
        }

        if (!dump.Success)
            return new DatabaseExtractResult { DatabaseName = inst.Name, Method = method, Error = dump.Detail };

        var content = await File.ReadAllTextAsync(dumpPath, Encoding.Latin1);
        var tables = TablesOf(content);
        if (perTable)
        {
            foreach (var table in tables)
                await File.WriteAllTextAsync(Path.Combine(dbDir, table + ".df"),
                    DfTableFilter.ExtractTable(content, table), Encoding.Latin1);
            // Unless a table shares the database's name, the whole dump gives way to its tables.
            if (!tables.Contains(inst.Name, StringComparer.OrdinalIgnoreCase))
                File.Delete(dumpPath);
        }

        return new DatabaseExtractResult
        {
            DatabaseName = inst.Name, Method = method, Tables = tables, Success = true,
        };
    }

    /// <summary>
    /// The tables a dump defines, in order: <see cref="DfTableFilter.ListTables"/> leaves out the
    /// schema-version table, so that table is added back when the dump holds it.
    /// </summary>
    private static List<string> TablesOf(string dfContent)
    {
        var tables = DfTableFilter.ListTables(dfContent).ToList();
        if (DfTableFilter.ExtractTable(dfContent, DfTableFilter.AlwaysKeepTable).Length > 0)
            tables.Add(DfTableFilter.AlwaysKeepTable);
        return tables;
    }
}

/// <summary>The outcome of extracting the schema of one or more databases.</summary>
public class SchemaExtractResult
{
    public string OutputRoot { get; set; } = string.Empty;
    public List<DatabaseExtractResult> Databases { get; set; } = new();

    /// <summary>True when every database was extracted.</summary>
    public bool Success { get; set; }

    /// <summary>Tables across the databases that were extracted.</summary>
    public int TotalTables => Databases.Where(d => d.Success).Sum(d => d.Tables.Count);
}

/// <summary>One database's extraction: how it was read and which tables it holds.</summary>
public class DatabaseExtractResult
{
    public string DatabaseName { get; set; } = string.Empty;

    /// <summary><see cref="SchemaExtractor.BrokerMethod"/> or <see cref="SchemaExtractor.SingleUserMethod"/>.</summary>
    public string Method { get; set; } = string.Empty;
    public List<string> Tables { get; set; } = new();
    public bool Success { get; set; }
    public string? Error { get; set; }
}
