namespace Telvonex.Dalrofen.Dba.Schema;

/// <summary>
/// Finds a <c>databases</c> tree that can be edited.
///
/// The package carries the directory layout but ships no JSON: its
/// <c>manifest.json</c> is a one-line stub with zero databases and its
/// table files are empty. The reference proper that
/// <see cref="SchemaLoader.FindSchemasDirectory"/> resolves is assembled at
/// build time from PS-Dalrofen-V2's <c>db/schema</c> by
/// <c>tools/build-schema-nuget.ps1</c>.
///
/// A writer aimed at NuGet's package copy changes nothing anyone reviews,
/// and the next restore undoes it, which is why we refuse it.
/// </summary>
// Both outcomes are strings (path and message) but they are not interchangeable,
// so they travel as named fields rather than a tuple.
public static class SchemaTreeLocator
{
    /// <summary>
    /// Resolves where an update may be written. An explicit target wins and
    /// must look like a checkout carrying the tree, or an error is returned.
    /// </summary>
    public static Resolution ResolveWritable(string? target, string version)
    {
        string? dir;

        if (!string.IsNullOrWhiteSpace(target))
        {
            // The target itself is tried before its db/schema subfolder, so a directory holding
            // the version tree directly wins.
            dir = new[] { target!, Path.Combine(target!, "db", "schema") }
                .FirstOrDefault(c => Directory.Exists(Path.Combine(c, version, "databases")));

            if (dir is null)
                return new(null,
                    $"--target does not look like a PS-Dalrofen-V2 checkout or its db/schema (want <dir>/{version}/databases).");
        }
        else
        {
            dir = SchemaLoader.FindSchemasDirectory(version);
            if (dir is null)
                return new(null,
                    $"No on-disk reference tree '{version}' here. The reference lives in PS-Dalrofen-V2: clone it and pass --target <checkout> (or <checkout>/db/schema).");
        }

        // Checked after both branches, so neither an explicit target nor the discovered tree can
        // land in the package copy.
        if (IsPackageCache(dir))
            return new(null,
                "The resolved reference is the read-only NuGet package copy. Writing there changes nothing anyone reviews and the next restore undoes it. Pass --target <PS-Dalrofen-V2 checkout>.");

        return new(dir, null);
    }

    /// <summary>True when <paramref name="dir"/> is NuGet's package copy.</summary>
    internal static bool IsPackageCache(string dir)
    {
        // Separators are normalised to '/' so the same substring tests work on Windows and Unix
        // paths.
        string norm = Path.GetFullPath(dir).Replace('\\', '/');

        if (norm.Contains("/.nuget/packages/",                System.StringComparison.OrdinalIgnoreCase)) return true;
        // Any path under a folder named for the package counts, even outside the default cache
        // location.
        if (norm.Contains("/telvonex.dalrofen.schema.reference/",   System.StringComparison.OrdinalIgnoreCase)) return true;

        string? nugetHome = Environment.GetEnvironmentVariable("NUGET_PACKAGES");
        if (!string.IsNullOrWhiteSpace(nugetHome))
        {
            // The trailing '/' stops a sibling such as "packages2" from matching a cache root of
            // "packages".
            string cache = Path.GetFullPath(nugetHome).Replace('\\', '/').TrimEnd('/') + "/";
            // When NUGET_PACKAGES is set, its result is final; the earlier substring checks
            // already returned for the default layout.
            return norm.StartsWith(cache, System.StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Fields are <c>string?</c>: on failure the directory is <c>null</c>,
    /// so the signature cannot promise what an error path cannot deliver.
    /// Callers are told both whether to proceed and why not.
    /// </summary>
    public sealed record Resolution(string? SchemasDirectory, string? Error);
}
