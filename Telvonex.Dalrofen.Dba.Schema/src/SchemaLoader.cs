using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Telvonex.Dalrofen.Dba.Schema;
using Microsoft.Extensions.Logging;

namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>
/// Carga schemas de referencia desde múltiples fuentes:
///   - Recursos embebidos: <c>schemas/&lt;version&gt;/databases/&lt;db&gt;/&lt;table&gt;.df</c>
///     (el .df crudo reflejado por el servidor viaja embebido y es la fuente de verdad)
///   - Archivo .df directo: referencia/forcount/forcount.df
///   - Directorio .df:     referencia/forcount/*.df
///   - JSON plano:         referencia/forcount/*.json
///
/// Detección automática del formato.
/// </summary>
public class SchemaLoader
{
    private readonly ILogger<SchemaLoader> _logger;

    /// <summary>Nombre del primer schema versionado publicado como recurso embebido.</summary>
    public const string DefaultVersion = "v6-multicurrency";

    // El ensamblado contenedor de los recursos: leemos por el propio ensamblado de este tipo.
    private static readonly Assembly ResourceAssembly = typeof(SchemaLoader).Assembly;

    public SchemaLoader(ILogger<SchemaLoader> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Carga el schema desde cualquier fuente soportada.
    /// </summary>
    public async Task<Dictionary<string, List<TableDefinition>>> LoadAsync(string source)
    {
        var sourceType = DetectSourceType(source);
        _logger.LogInformation("Loading reference schema from {Source} (type: {Type})", source, sourceType);

        // An empty dictionary is a valid result from every branch here, so callers must treat zero
        // databases as "nothing found" rather than expect an exception.
        return sourceType switch
        {
            SchemaSourceType.Embedded => await LoadEmbeddedAsync(source),
            SchemaSourceType.DfFile => await LoadFromDfFileAsync(source),
            SchemaSourceType.DfDirectory => await LoadFromDfDirectoryAsync(source),
            SchemaSourceType.JsonDirectory => await LoadFromJsonDirectoryAsync(source),
            _ => throw new ArgumentException($"Unknown schema source: {source}")
        };
    }

    /// <summary>
    /// Detecta el tipo de fuente: si es el nombre de un schema embebido o de directorio.
    /// </summary>
    public static SchemaSourceType DetectSourceType(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
            throw new ArgumentException("Schema source is required");

        // A .df path that does not exist falls through to the directory and embedded checks, so a
        // mistyped path ends up treated as a version name.
        if (source.EndsWith(".df", StringComparison.OrdinalIgnoreCase) && File.Exists(source))
            return SchemaSourceType.DfFile;

        if (Directory.Exists(source))
        {
            // JSON wins over .df here, and both searches are recursive, so one nested .json
            // anywhere makes the whole folder a JSON source.
            var hasJson = Directory.GetFiles(source, "*.json", SearchOption.AllDirectories).Any();
            if (hasJson) return SchemaSourceType.JsonDirectory;

            var hasDf = Directory.GetFiles(source, "*.df", SearchOption.AllDirectories).Any();
            if (hasDf) return SchemaSourceType.DfDirectory;
        }

        // ¿Es el nombre de un schema versionado embebido (sin carpeta 'schemas/' visible)?
        if (EmbeddedManifestExists(source))
            return SchemaSourceType.Embedded;

        // Compatibilidad: si existe la carpeta en disco (junto al binario o en CWD), también es válido.
        if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schemas", source, "manifest.json")))
            return SchemaSourceType.Embedded;
        if (File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "schemas", source, "manifest.json")))
            return SchemaSourceType.Embedded;
        if (File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "dalrofen-dba", "schemas", source, "manifest.json")))
            return SchemaSourceType.Embedded;

        // Every unmatched source, including a version that exists nowhere, is reported as
        // Embedded; loading it then logs "not found" and returns an empty result instead of
        // throwing.
        return SchemaSourceType.Embedded;
    }

    /// <summary>
    /// Carga un schema embebido o de disco. Primero intenta los recursos embebidos; si no, el
    /// directorio relativo al CWD/ejecutable (compatibilidad con la colocación antigua).
    /// </summary>
    private async Task<Dictionary<string, List<TableDefinition>>> LoadEmbeddedAsync(string versionName)
    {
        // Resources take priority over disk, so a schemas folder beside the binary or in the
        // working directory is ignored once a manifest for the same version is embedded.
        if (EmbeddedManifestExists(versionName))
            return await LoadEmbeddedFromResourcesAsync(versionName);

        return await LoadEmbeddedFromDiskAsync(versionName);
    }

    // schemas/<version>/databases/<db>/<table>.(df|json)
    private static string DatabasesPrefix(string versionName) => $"schemas/{versionName}/databases/";

    /// <summary>Normaliza un nombre de recurso a separadores '/'.</summary>
    private static string Normalize(string resourceName) => resourceName.Replace('\\', '/');

    /// <summary>True si el recurso embebido del manifiesto del schema existe.</summary>
    private static bool EmbeddedManifestExists(string versionName)
    {
        var manifest = $"schemas/{versionName}/manifest.json";
        return ResourceAssembly.GetManifestResourceNames()
            .Any(n => string.Equals(Normalize(n), manifest, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Databases are grouped by the first path segment after the prefix; for
    /// "schemas/v6-multicurrency/databases/forcount/customer.df" the key is "forcount". Files of
    /// one database are never merged across formats.
    /// </summary>
    private async Task<Dictionary<string, List<TableDefinition>>> LoadEmbeddedFromResourcesAsync(string versionName)
    {
        var result = new Dictionary<string, List<TableDefinition>>();

        var prefix = DatabasesPrefix(versionName);
        // Nombre normalizado para comparar (el SDK puede emitir '/', varía según versión).
        var tableResources = ResourceAssembly.GetManifestResourceNames()
            .Select(raw => (Raw: raw, Norm: Normalize(raw)))
            .Where(x => x.Norm.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

        // Por base: los .json (legibles) ganan; si no hay, se usan los .df.
        var byDb = tableResources.GroupBy(x => x.Norm.Substring(prefix.Length).Split('/')[0], StringComparer.OrdinalIgnoreCase);
        foreach (var dbRes in byDb)
        {
            var dbName = dbRes.Key;
            var jsonTables = new List<TableDefinition>();
            var dfTables = new List<TableDefinition>();

            foreach (var (raw, norm) in dbRes)
            {
                try
                {
                    // A failure while reading or parsing one resource is logged and skipped, so a
                    // single bad table drops only that table and not the whole database.
                    await using var stream = ResourceAssembly.GetManifestResourceStream(raw);
                    if (stream is null) continue;
                    using var reader = new StreamReader(stream);
                    var text = await reader.ReadToEndAsync();

                    if (norm.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                    {
                        var tbl = JsonSerializer.Deserialize<TableDefinition>(text);
                        if (tbl != null) jsonTables.Add(tbl);
                    }
                    else if (norm.EndsWith(".df", StringComparison.OrdinalIgnoreCase))
                    {
                        dfTables.AddRange(DfSchemaParser.ParseDfContent(text));
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to parse embedded schema resource {Resource}", raw);
                }
            }

            // If a database has even one valid .json, all of its .df resources are ignored, and
            // any table that exists only as .df is missing from the result.
            var tables = jsonTables.Count > 0 ? jsonTables : dfTables; // json primero, si no el df original
            // A database whose resources all failed or were empty is left out entirely instead of
            // being mapped to an empty list.
            if (tables.Count > 0)
                result[dbName] = tables;
        }

        if (result.Count == 0)
            _logger.LogWarning("Embedded schema '{Version}' contains no readable databases", versionName);

        return result;
    }

    /// <summary>
    /// Dumps .df ORIGINALES (tal como los muestra el DBA de DALROFEN) por base y tabla.
    /// Fuente de verdad para autodocumentar y reguardar un schema existente.
    /// </summary>
    public async Task<Dictionary<string, Dictionary<string, string>>> LoadRawTableDfAsync(string source)
    {
        // Database and table keys ignore case, so "Forcount" and "forcount" share one entry.
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        // Only resource names ending in .df are returned here; .json resources are ignored even
        // though LoadAsync prefers them.
        if (EmbeddedManifestExists(source))
        {
            var prefix = DatabasesPrefix(source);
            foreach (var raw in ResourceAssembly.GetManifestResourceNames())
            {
                var norm = Normalize(raw);
                if (!norm.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                    !norm.EndsWith(".df", StringComparison.OrdinalIgnoreCase)) continue;
                var db = norm.Substring(prefix.Length).Split('/')[0];
                await using var stream = ResourceAssembly.GetManifestResourceStream(raw);
                if (stream is null) continue;
                // Latin1 keeps every byte as one character, so the text returned is byte-for-byte
                // the dump and not decoded as UTF-8.
                using var reader = new StreamReader(stream, Encoding.Latin1);
                AddRawDf(result, db, await reader.ReadToEndAsync());
            }
            return result;
        }

        var dir = FindSchemasDirectory(source);
        if (dir is null) return result;
        // The disk lookup uses the same three candidate folders as LoadEmbeddedFromDiskAsync; if
        // none has the manifest, the result is empty.
        return await LoadRawTableDfFromDiskAsync(Path.Combine(dir, source));
    }

    /// <summary>Dumps .df ORIGINALES desde el directorio de una versión (versionDir/databases/db/table.df).</summary>
    public static async Task<Dictionary<string, Dictionary<string, string>>> LoadRawTableDfFromDiskAsync(string versionDirectory)
    {
        var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var dbDir = Path.Combine(versionDirectory, "databases");
        if (!Directory.Exists(dbDir)) return result;

        foreach (var db in Directory.GetDirectories(dbDir))
        {
            var dbName = Path.GetFileName(db);
            foreach (var f in Directory.GetFiles(db, "*.df"))
                AddRawDf(result, dbName, await File.ReadAllTextAsync(f, Encoding.Latin1));
        }
        return result;
    }

    /// <summary>Guarda el texto ORIGINAL del .df bajo (db, tabla), terminado en un único \n.</summary>
    private static void AddRawDf(Dictionary<string, Dictionary<string, string>> result, string db, string dfText)
    {
        // The key is the table name from the ADD TABLE line and not the file name; a dump without
        // that line is silently dropped, and a later file naming the same table overwrites an
        // earlier one.
        var m = AddTableName.Match(dfText);
        if (!m.Success) return;
        var table = m.Groups[1].Value;
        // Sin el trailer del dump cliente (". PSC ... .") y con newline final.
        var raw = DumpTrailer.Replace(dfText, string.Empty).TrimEnd() + "\n";
        if (!result.TryGetValue(db, out var tables)) result[db] = tables = new(StringComparer.OrdinalIgnoreCase);
        tables[table] = raw;
    }

    private async Task<Dictionary<string, List<TableDefinition>>> LoadEmbeddedFromDiskAsync(string versionName)
    {
        var result = new Dictionary<string, List<TableDefinition>>();

        var schemasDir = FindSchemasDirectory(versionName);
        if (schemasDir == null)
        {
            _logger.LogWarning("Embedded schema '{Version}' not found", versionName);
            return result;
        }

        var versionPath = Path.Combine(schemasDir, versionName);
        var dbsPath = Path.Combine(versionPath, "databases");

        if (!Directory.Exists(dbsPath))
        {
            _logger.LogWarning("No databases/ directory in schema '{Version}'", versionName);
            return result;
        }

        foreach (var dbDir in Directory.GetDirectories(dbsPath))
        {
            var dbName = Path.GetFileName(dbDir);
            var tables = new List<TableDefinition>();

            // Unlike the resource loader, this reads JSON with the default encoding and .df files
            // with File.ReadAllTextAsync's default instead of Latin1.
            foreach (var jsonFile in Directory.GetFiles(dbDir, "*.json"))
            {
                try
                {
                    var content = await File.ReadAllTextAsync(jsonFile);
                    var tbl = JsonSerializer.Deserialize<TableDefinition>(content);
                    if (tbl != null) tables.Add(tbl);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to parse {File}", jsonFile);
                }
            }

            // Fallback: si no hay JSON, intentar .df
            if (tables.Count == 0)
            {
                foreach (var dfFile in Directory.GetFiles(dbDir, "*.df"))
                {
                    try
                    {
                        var content = await File.ReadAllTextAsync(dfFile);
                        tables.AddRange(DfSchemaParser.ParseDfContent(content));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to parse {File}", dfFile);
                    }
                }
            }

            if (tables.Count > 0)
                result[dbName] = tables;
        }

        return result;
    }

    /// <summary>
    /// Carga un único archivo .df de referencia.
    /// </summary>
    private async Task<Dictionary<string, List<TableDefinition>>> LoadFromDfFileAsync(string dfPath)
    {
        var tables = await DfSchemaParser.ParseDfFileAsync(dfPath);
        // The database name comes from the file name, so "forcount.df" yields the key "forcount".
        var dbName = Path.GetFileNameWithoutExtension(dfPath);
        return new Dictionary<string, List<TableDefinition>> { [dbName] = tables };
    }

    /// <summary>
    /// Carga .df desde un directorio.
    /// </summary>
    private async Task<Dictionary<string, List<TableDefinition>>> LoadFromDfDirectoryAsync(string dirPath)
    {
        var result = new Dictionary<string, List<TableDefinition>>();
        var subDirs = Directory.GetDirectories(dirPath);

        // Once any subdirectory exists, .df files at the top level of dirPath are ignored and each
        // subdirectory becomes a database.
        if (subDirs.Length > 0)
        {
            foreach (var subDir in subDirs)
            {
                var dbName = Path.GetFileName(subDir);
                var tables = await DfSchemaParser.ParseDfDirectoryAsync(subDir);
                if (tables.Count > 0)
                    result[dbName] = tables;
            }
        }
        else
        {
            var dbName = Path.GetFileName(dirPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            var tables = await DfSchemaParser.ParseDfDirectoryAsync(dirPath);
            if (tables.Count > 0)
                result[dbName] = tables;
        }

        return result;
    }

    /// <summary>
    /// Carga JSON plano desde un directorio.
    /// </summary>
    private async Task<Dictionary<string, List<TableDefinition>>> LoadFromJsonDirectoryAsync(string dirPath)
    {
        var result = new Dictionary<string, List<TableDefinition>>();
        var subDirs = Directory.GetDirectories(dirPath);

        if (subDirs.Length > 0)
        {
            foreach (var subDir in subDirs)
            {
                var dbName = Path.GetFileName(subDir);
                var tables = new List<TableDefinition>();

                foreach (var jsonFile in Directory.GetFiles(subDir, "*.json"))
                {
                    // Unlike the embedded loaders, a JSON file that does not parse here throws and
                    // aborts the whole load.
                    var content = await File.ReadAllTextAsync(jsonFile);
                    var tbl = JsonSerializer.Deserialize<TableDefinition>(content);
                    if (tbl != null) tables.Add(tbl);
                }

                if (tables.Count > 0)
                    result[dbName] = tables;
            }
        }
        else
        {
            // Trailing separators are trimmed first, because Path.GetFileName("ref/forcount/")
            // returns an empty string.
            var dbName = Path.GetFileName(dirPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            var tables = new List<TableDefinition>();

            foreach (var jsonFile in Directory.GetFiles(dirPath, "*.json"))
            {
                var content = await File.ReadAllTextAsync(jsonFile);
                var tbl = JsonSerializer.Deserialize<TableDefinition>(content);
                if (tbl != null) tables.Add(tbl);
            }

            if (tables.Count > 0)
                result[dbName] = tables;
        }

        return result;
    }

    /// <summary>
    /// Carga el manifiesto de un schema embebido desde los recursos.
    /// </summary>
    public static SchemaManifest? LoadManifest(string versionName = DefaultVersion)
    {
        var target = $"schemas/{versionName}/manifest.json";
        var raw = ResourceAssembly.GetManifestResourceNames()
            .FirstOrDefault(n => string.Equals(Normalize(n), target, StringComparison.OrdinalIgnoreCase));
        if (raw != null)
        {
            using var stream = ResourceAssembly.GetManifestResourceStream(raw);
            if (stream is null) return null;
            // The manifest is read with case-insensitive property names, whereas the table JSON
            // files are deserialized with the default case-sensitive options.
            return JsonSerializer.Deserialize<SchemaManifest>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        return null;
    }

    /// <summary>
    /// Busca el directorio schemas/ (carpeta embebida en disco).
    /// </summary>
    public static string? FindSchemasDirectory(string versionName)
    {
        // The order sets priority: the folder next to the executable, then the working directory,
        // then dalrofen-dba under it; the first one holding this version's manifest wins.
        var candidates = new[]
        {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schemas"),
            Path.Combine(Directory.GetCurrentDirectory(), "schemas"),
            Path.Combine(Directory.GetCurrentDirectory(), "dalrofen-dba", "schemas")
        };

        foreach (var c in candidates)
        {
            if (File.Exists(Path.Combine(c, versionName, "manifest.json")))
                return c;
        }

        return null;
    }

    /// <summary>Captura &lt;NombreTabla&gt; de una línea ADD TABLE "&lt;NombreTabla&gt;" del .df crudo del servidor.</summary>
    private static readonly Regex AddTableName = new(@"ADD\s+TABLE\s+""([^""]+)""", RegexOptions.IgnoreCase);

    /// <summary>Trailer del dump cliente ("\n. PSC ... .") a eliminar al embeber.</summary>
    private static readonly Regex DumpTrailer = new(@"\r?\n\.\r?\nPSC\b.*$", RegexOptions.Singleline);
}

/// <summary>
/// Manifiesto de un schema versionado.
/// </summary>
public sealed class SchemaManifest
{
    public string Version { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// Keys are database names compared without case; setting the property replaces this dictionary
    /// along with its comparer.
    /// </summary>
    public Dictionary<string, int> Databases { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> DatabaseHashes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public int TotalTables { get; set; }
    public DateTime UpdatedAt { get; set; }
    public int Revision { get; set; }
}
