/*
 * Implements the schema init, compare and migrate commands. Init only writes the version-tracking
 * .df into the schema work directory. Compare and migrate follow the same path. They load a
 * reference schema by source name and load the current schema, either by live extraction (--live)
 * or from per-database .df files. Both sides are narrowed by the same -d list. Under --live, the
 * run stops if any selected database could not be read. Migrate then deletes stale apply.df files,
 * generates artifacts, and records a generated version for each database that got an apply.df.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Backup;
using Telvonex.Dalrofen.Dba.Infrastructure.Schema;
using Telvonex.Dalrofen.Dba.Schema;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli;

partial class Program
{
    /// <summary>
    /// Returns 1 only when no environment resolves; every other path returns 0.
    /// </summary>
    private static async Task<int> SchemaInitAsync(IServiceProvider services, string[] args)
    {
        var env = await CommandHelpers.ResolveEnvironmentAsync(services); if (env == null) return 1;
        var dryRun = CommandHelpers.IsDryRun(args);

        // Generate the SchemaVersion .df content
        var dfText = SchemaVersionTracker.GenerateVersionTableDf(null);

        var outputPath = Path.Combine(env.WorkDir("schema"), "SchemaVersion.df");

        // In a dry run nothing touches disk; only the target path and the generated text's length
        // are printed.
        if (dryRun)
        {
            AnsiConsole.Write(new Rule("[bold yellow]Schema Init — Dry Run[/]").RuleStyle("yellow"));
            CommandHelpers.ShowDryRunBanner("schema init");
            AnsiConsole.MarkupLine($"[yellow]Would write the SchemaVersion tracking .df ({dfText.Length} bytes) to:[/]");
            AnsiConsole.MarkupLine($"   [grey]{Markup.Escape(outputPath)}[/]");
            AnsiConsole.MarkupLine("[grey]Add --execute to write it.[/]");
            return 0;
        }

        // Overwrites any SchemaVersion.df already at that path.
        await File.WriteAllTextAsync(outputPath, dfText);
        AnsiConsole.MarkupLine($"[green]✓ Schema version tracking table .df written to:[/]");
        AnsiConsole.MarkupLine($"   [cyan]{Markup.Escape(outputPath)}[/]");
        AnsiConsole.MarkupLine($"[grey]Apply this .df to your databases to enable version tracking.[/]");
        return 0;
    }

    /// <summary>
    /// Database names optionally scoped by a -d flag. With no -d, every cluster database is
    /// returned.
    /// </summary>
    private static string[] SelectedDatabaseNames(IServiceProvider services, string[] args)
    {
        // Gives the set of databases the live guard in compare and migrate expects to find in the
        // extracted schema.
        var cluster = CommandHelpers.ResolveCluster(services);
        var dbScope = CommandHelpers.ParseFlag(args, "--db", "-d");
        if (string.IsNullOrWhiteSpace(dbScope))
        {
            // With no -d the names come back in startup order, exactly as configured, without
            // lowering.
            return cluster.StartupOrder().Select(d => d.Name).ToArray();
        }
        // Names not configured in the cluster are dropped. ContainsKey uses the dictionary's own
        // comparer on the name as typed, and only then is the kept name lowered.
        return SplitList(dbScope)
            .Where(d => cluster.Databases.ContainsKey(d))
            .Select(d => d.ToLowerInvariant())
            .ToArray();
    }

    /// <summary>
    /// Builds a map from database name to parsed tables, from live extraction under --live or from
    /// df/&lt;name&gt;.df under the DBA path otherwise. A database that fails or yields no tables
    /// is simply absent, so callers must check the keys.
    /// </summary>
    private static async Task<Dictionary<string, List<TableDefinition>>> LoadLiveSchemaAsync(
        IServiceProvider services, DalrofenEnvironment env, string[] args)
    {
        var wantLive = args.Any(a => a == "--live" || a == "-l");
        var liveByDb = new Dictionary<string, List<TableDefinition>>();

        // -d scopes to specific databases.
        var dbScope = CommandHelpers.ParseFlag(args, "--db", "-d");
        // Null means no -d scope and every database is wanted. Otherwise the lowered names are
        // used both by the extractor and by the offline filter below.
        IReadOnlyCollection<string>? only = string.IsNullOrWhiteSpace(dbScope)
            ? null
            : SplitList(dbScope).Select(d => d.ToLowerInvariant()).ToArray();

        if (wantLive)
        {
            CommandHelpers.ResolveCluster(services);
            var extractor = services.GetRequiredService<SchemaExtractor>();
            // A fresh GUID in N format gives each run its own temp directory, so concurrent runs
            // do not share extraction output.
            var tempDir = Path.Combine(Path.GetTempPath(), $"dalrofen-schema-{Guid.NewGuid():N}");

            AnsiConsole.MarkupLine("[grey]Extracting live schema from databases...[/]");

            var extractResult = await AnsiConsole.Status()
                .Spinner(Spinner.Known.Dots)
                .StartAsync("Connecting to databases...", async _ =>
                {
                    // The extractor writes each database's .df files under tempDir/<DatabaseName>,
                    // which the loop below parses.
                    return await extractor.ExtractAllAsync(
                        outputDir: tempDir,
                        only: only);
                });

            // Show per-database results
            var methodTable = new Table()
                .AddColumn("Database")
                .AddColumn("Method")
                .AddColumn("Tables")
                .AddColumn("Status");

            // Every result gets a table row. A database enters liveByDb only if it succeeded, its
            // directory exists and at least one table parsed, so a ✓ row can still be missing from
            // the map.
            foreach (var dbResult in extractResult.Databases)
            {
                var status = dbResult.Success
                    ? "[green]✓[/]"
                    : $"[red]✗ {Markup.Escape(dbResult.Error ?? "")}[/]";
                methodTable.AddRow(dbResult.DatabaseName, dbResult.Method,
                    dbResult.Tables.Count.ToString(), status);

                if (dbResult.Success)
                {
                    var dbDir = Path.Combine(tempDir, dbResult.DatabaseName);
                    if (Directory.Exists(dbDir))
                    {
                        // Parsing has to finish here, before the temp directory is deleted further
                        // down.
                        var tables = await DfSchemaParser.ParseDfDirectoryAsync(dbDir);
                        if (tables.Count > 0)
                        {
                            liveByDb[dbResult.DatabaseName] = tables;
                        }
                    }
                }
            }
            AnsiConsole.Write(methodTable);

            // Requested names that the extractor never reported are listed as skipped, matched
            // case-insensitively.
            if (only is not null)
            {
                var missing = only.Except(
                        extractResult.Databases.Select(d => d.DatabaseName),
                        StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (missing.Count > 0)
                {
                    AnsiConsole.MarkupLine(
                        $"[yellow]⚠ Not configured here, skipped: {Markup.Escape(string.Join(", ", missing))}[/]");
                }
            }

            // Cleanup — don't fail if files are locked
            try { Directory.Delete(tempDir, recursive: true); }
            catch { /* temp files, OS will clean up */ }

            // Failures are reported but do not stop the method; successful databases are still
            // returned.
            var failed = extractResult.Databases
                .Where(d => !d.Success)
                .Select(d => d.DatabaseName)
                .ToList();
            if (failed.Count > 0)
            {
                AnsiConsole.MarkupLine(
                    $"[yellow]⚠ Live extraction failed for: {Markup.Escape(string.Join(", ", failed))}.[/]");
                AnsiConsole.MarkupLine(LiveExtractionFailedHint);
            }

            // Returns a partial map when some databases failed. The callers'
            // MissingSelectedDatabases check decides whether that is acceptable.
            if (liveByDb.Count > 0)
            {
                AnsiConsole.MarkupLine($"[green]✓ Live schema extracted from {liveByDb.Count} database(s)[/]");
                return liveByDb;
            }

            // With nothing extracted, control falls through and the empty map is returned; the
            // offline .df files are not tried as a fallback.
            AnsiConsole.MarkupLine("[red]✗ Live schema extraction failed for all databases.[/]");
        }
        else
        {
            // Offline mode walks the cluster in startup order and filters on the lowered name. A
            // database without a .df file is skipped silently.
            foreach (var db in CommandHelpers.ResolveCluster(services).StartupOrder()
                         .Where(d => only is null || only.Contains(d.Name.ToLowerInvariant())))
            {
                var dbName = db.Name;
                var dfPath = Path.Combine(env.DbaPath, "df", $"{dbName}.df");
                if (File.Exists(dfPath))
                {
                    // .Result blocks on the parse task synchronously inside this async method.
                    var tables = DfSchemaParser.ParseDfFileAsync(dfPath).Result;
                    liveByDb[dbName] = tables;
                }
            }
        }

        return liveByDb;
    }

    /// <summary>
    /// Restricts the reference schema to the databases named on the command line.
    /// </summary>
    private static Dictionary<string, List<TableDefinition>> ScopeReferenceToDbFlag(
        Dictionary<string, List<TableDefinition>> reference, string[] args)
    {
        // Parses -d exactly as LoadLiveSchemaAsync does, so the reference and live sides are cut
        // down by the same lowered name list, or by null when -d is absent or blank.
        var dbScope = CommandHelpers.ParseFlag(args, "--db", "-d");
        IReadOnlyCollection<string>? only = string.IsNullOrWhiteSpace(dbScope)
            ? null
            : SplitList(dbScope).Select(d => d.ToLowerInvariant()).ToArray();
        return MigrationRefreshScope.RestrictToDatabases(reference, only);
    }

    /// <summary>
    /// Returns 1 when the environment is missing, credentials for --live are refused, or a selected
    /// database was not read. Differences alone still return 0.
    /// </summary>
    private static async Task<int> SchemaCompareAsync(IServiceProvider services, string[] args)
    {
        var env = await CommandHelpers.ResolveEnvironmentAsync(services); if (env == null) return 1;

        // Credentials are demanded only for --live, and before any schema is loaded.
        if (args.Any(a => a == "--live" || a == "-l")
            && await CommandHelpers.RequireCredentialsAsync(services, null, "live schema comparison",
                offerToConfigure: true) is null)
        {
            return 1;
        }

        // A bare positional is accepted as the source.
        var positional = CommandHelpers.FirstPositional(args, "--source", "-s", "--db", "-d");
        // Source precedence is --source/-s, then the first positional argument, then
        // "v6-multicurrency"; for example, "schema compare v5 -d sales" uses v5.
        var source = CommandHelpers.ParseFlag(args, "--source", "-s") ?? positional ?? "v6-multicurrency";

        var loader = services.GetRequiredService<SchemaLoader>();
        var comparer = new SchemaComparer();

        // The full reference is loaded first and then narrowed to the -d databases.
        var refAll = await loader.LoadAsync(source);
        var refSchema = ScopeReferenceToDbFlag(refAll, args);
        var liveSchema = await LoadLiveSchemaAsync(services, env, args);

        if (args.Any(a => a == "--live" || a == "-l"))
        {
            // Guards against comparing partial data. For example, with -d sales,crm and only sales
            // extracted, crm is reported and the command exits 1 without comparing.
            var notInLive = MigrationRefreshScope.MissingSelectedDatabases(
                SelectedDatabaseNames(services, args), liveSchema.Keys);
            if (notInLive.Count > 0)
            {
                AnsiConsole.MarkupLine(
                    $"[red]✗ Could not read the live schema for: {Markup.Escape(string.Join(", ", notInLive))} " +
                    "— nothing was compared.[/]");
                AnsiConsole.MarkupLine(LiveExtractionFailedHint);
                return 1;
            }
        }

        var result = comparer.Compare(refSchema, liveSchema);

        AnsiConsole.Write(new Rule("[bold cyan]Schema Comparison[/]").RuleStyle("grey"));

        var summary = new Table().AddColumn("Metric").AddColumn("Value");
        summary.AddRow("Total Tables", result.TotalTables.ToString());
        summary.AddRow("Matching", result.MatchingTables.ToString());
        summary.AddRow("Differing", result.DifferingTables.ToString());
        summary.AddRow("Apply (safe to add)", result.ApplyCount.ToString());
        summary.AddRow("Warnings (manual)", result.WarningCount.ToString());
        summary.AddRow("Source Updates", result.SourceUpdateCount.ToString());
        AnsiConsole.Write(summary);

        // Differences produce no extra message beyond the summary table.
        if (result.IsIdentical)
        {
            AnsiConsole.MarkupLine("[green]✓ Schemas are identical.[/]");
        }

        return 0;
    }

    /// <summary>
    /// Loads and guards exactly like SchemaCompareAsync, then either reports what it would do or
    /// generates and records migration artifacts.
    /// </summary>
    private static async Task<int> SchemaMigrateAsync(IServiceProvider services, string[] args)
    {
        var env = await CommandHelpers.ResolveEnvironmentAsync(services); if (env == null) return 1;

        if (args.Any(a => a == "--live" || a == "-l")
            && await CommandHelpers.RequireCredentialsAsync(services, null, "live schema migration",
                offerToConfigure: true) is null)
        {
            return 1;
        }

        // Read before any loading, but the comparison below still runs in a dry run, so a dry run
        // with --live still needs database access and credentials.
        var dryRun = CommandHelpers.IsDryRun(args);
        var positional = CommandHelpers.FirstPositional(args, "--source", "-s", "--db", "-d");
        var source = CommandHelpers.ParseFlag(args, "--source", "-s") ?? positional ?? "v6-multicurrency";

        var schemaLoader = services.GetRequiredService<SchemaLoader>();
        var comparer = new SchemaComparer();
        var migrationGen = new MigrationGenerator();

        var reference = ScopeReferenceToDbFlag(await schemaLoader.LoadAsync(source), args);
        var liveSchema = await LoadLiveSchemaAsync(services, env, args);

        if (args.Any(a => a == "--live" || a == "-l"))
        {
            var notInLive = MigrationRefreshScope.MissingSelectedDatabases(
                SelectedDatabaseNames(services, args), liveSchema.Keys);
            if (notInLive.Count > 0)
            {
                AnsiConsole.MarkupLine(
                    $"[red]✗ Could not read the live schema for: {Markup.Escape(string.Join(", ", notInLive))} " +
                    "— nothing was generated.[/]");
                AnsiConsole.MarkupLine(LiveExtractionFailedHint);
                return 1;
            }
        }

        // DiffsByDatabase drives both the dry-run count and the recording loop below.
        var comparison = comparer.Compare(reference, liveSchema);

        if (dryRun)
        {
            AnsiConsole.Write(new Rule("[bold yellow]Schema Migrate — Dry Run[/]").RuleStyle("yellow"));
            CommandHelpers.ShowDryRunBanner($"schema migrate {source}");
            AnsiConsole.MarkupLine($"[yellow]Would generate migration artifacts under:[/]");
            AnsiConsole.MarkupLine($"   [grey]{Markup.Escape(Path.Combine(env.WorkRoot, "migrations"))}[/]");
            // Counts only databases with at least one diff; with diffs of 3, 0 and 2 entries the
            // message says 2 database(s).
            var diffCount = comparison.DiffsByDatabase.Count(kv => kv.Value.Count > 0);
            AnsiConsole.MarkupLine($"[yellow]Would record version '{source}' for {diffCount} database(s) with changes.[/]");
            AnsiConsole.MarkupLine($"[grey]Add --execute to generate and record.[/]");
            return 0;
        }

        // A database that no longer differs gets no apply.df, so one an earlier run left for it goes
        // first; otherwise it would be recorded below as generated and not yet applied.
        MigrationRefreshScope.DeleteSelectedApplyFiles(Path.Combine(env.WorkRoot, "migrations"), comparison.DiffsByDatabase.Keys);
        // The source's raw table .df is passed to the generator together with the comparison and
        // scoped reference.
        var rawTableDf = await schemaLoader.LoadRawTableDfAsync(source);
        // The returned directory is where apply.df files are looked up below.
        var migrationDir = await migrationGen.GenerateAsync(comparison, reference, env.WorkRoot, rawTableDf);

        AnsiConsole.MarkupLine($"[green]✓ Migration artifacts generated in:[/]");
        AnsiConsole.MarkupLine($"   [cyan]{Markup.Escape(migrationDir)}[/]");

        // Record migration version as GENERATED in each migrated database
        var tracker = services.GetRequiredService<SchemaVersionTracker>();
        // Counts databases actually recorded, which can be fewer than the databases compared.
        var migratedDbs = 0;

        // Stale apply.df files were removed before generation, so an apply.df found here was
        // written by this run; databases without one are skipped.
        foreach (var (dbName, _) in comparison.DiffsByDatabase)
        {
            var applyDf = Path.Combine(migrationDir, dbName, "apply.df");
            if (!File.Exists(applyDf)) continue;

            // Compute checksum of the apply.df
            var checksum = ComputeChecksum(applyDf);

            // Records the source as the generated version with the apply.df checksum; it stays not
            // applied until schema apply runs.
            await tracker.RecordGeneratedAsync(dbName, source, checksum);
            migratedDbs++;
        }

        // Zero recorded databases means no apply.df was produced, which is reported as everything
        // matching the reference.
        if (migratedDbs > 0)
        {
            AnsiConsole.MarkupLine($"[green]✓ Generated version '{source}' for {migratedDbs} database(s) — [yellow]not yet applied[/].[/]");
            AnsiConsole.MarkupLine($"[grey]Run 'dalrofen-dba schema apply all --version {source} --execute' to load it.[/]");
        }
        else
        {
            AnsiConsole.MarkupLine($"[grey]No changes to generate — all databases match reference.[/]");
        }

        // Exits 0 whether or not anything was generated.
        return 0;
    }
}
