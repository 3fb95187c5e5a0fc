using System.Text;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Schema;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli.Commands;

/// <summary>
/// <c>doctor receipting [&lt;diagnostic&gt;] [--param v] [--out &lt;dir&gt;]</c>: runs Dalrofen's own
/// read-only diagnostics over the income codes, the balance-type update order and the VAT rates.
/// The diagnostics are the Dalrofen application's programs, not this tool's: every <c>.p</c> in
/// <c>&lt;Dalrofen root&gt;/dba/diagnostics/receipting</c> of the resolved install is one, named by its
/// file name. Each runs through <see cref="ProgresSession"/> against the cluster's first database,
/// and what it prints goes to the report.
/// </summary>
internal sealed class DoctorCommand : ICommandHandler
{
    /// <summary>One diagnostic program; it needs a parameter when its source reads <c>SESSION:PARAMETER</c>.</summary>
    internal sealed record Diagnostic(string Name, string Path, bool NeedsParameter);

    private const string Usage = "Usage: dalrofen-dba doctor receipting [<diagnostic>] [--param v] [--out <dir>]";

    // "Reads every account, so it takes a few minutes on a large council."
    private static readonly TimeSpan DiagnosticTimeout = TimeSpan.FromMinutes(30);

    public async Task<int> ExecuteAsync(IServiceProvider services, string[] args)
    {
        var param = CommandHelpers.ParseFlag(args, "--param");
        var outDir = CommandHelpers.ParseFlag(args, "--out");
        // The words that are neither flags nor a flag's value: the area, then the diagnostic.
        var words = args.Where((a, i) => !a.StartsWith('-') && (i == 0 || args[i - 1] is not ("--param" or "--out"))).ToList();
        if (words.FirstOrDefault()?.ToLowerInvariant() != "receipting")
        {
            AnsiConsole.MarkupLine($"[red]{Usage.EscapeMarkup()}[/]");
            return 1;
        }

        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (env is null) return 1;

        var folder = DiagnosticsFolder(env);
        var found = Find(folder);
        if (found.Count == 0)
        {
            AnsiConsole.MarkupLine($"[red]✗ No receipting diagnostics in {folder.EscapeMarkup()}[/] [grey](Dalrofen installs them with the application)[/]");
            return 1;
        }

        var (selected, error) = Select(found, words.ElementAtOrDefault(1), param);
        if (error is not null)
        {
            AnsiConsole.MarkupLine($"[red]✗ {error.EscapeMarkup()}[/]");
            return 1;
        }

        var cluster = CommandHelpers.ResolveCluster(services);
        var db = cluster.StartupOrder().FirstOrDefault();
        if (db is null)
        {
            AnsiConsole.MarkupLine("[red]✗ No database is configured for this site.[/]");
            return 1;
        }
        var credentials = await CommandHelpers.RequireCredentialsAsync(services, null, "doctor receipting");
        if (credentials is null) return 1;

        var target = ClientHost.TargetFor(env, cluster, db, credentials.Value.User, credentials.Value.Password);

        var report = new StringBuilder()
            .AppendLine($"dalrofen-dba doctor receipting — {DateTime.Now:yyyy-MM-dd HH:mm:ss} on {Environment.MachineName}")
            .AppendLine($"Diagnostics: {folder}")
            .AppendLine($"Database:    {db.Name}");
        var table = new Table().AddColumn("Diagnostic").AddColumn("Result");
        var failures = 0;
        foreach (var diagnostic in selected)
        {
            var script = $"RUN VALUE(\"{diagnostic.Path.Replace("~", "~~").Replace("\"", "~\"")}\").";
            var outcome = await AnsiConsole.Status().StartAsync($"Running {diagnostic.Name}...", _ =>
                ProgresSession.RunAsync(target, script, param, timeout: DiagnosticTimeout));
            var problem = outcome.BlockingError
                ?? (outcome.ExitCode != 0 ? $"exit {outcome.ExitCode}: {outcome.LastOutputLine}" : null);
            if (problem is not null) failures++;
            table.AddRow(diagnostic.Name.EscapeMarkup(), problem is null ? "[green]ran[/]" : $"[red]{problem.EscapeMarkup()}[/]");
            report.AppendLine().AppendLine($"== {diagnostic.Name} ({diagnostic.Path}) — {problem ?? "ran"}")
                .Append(outcome.Output);
        }

        var dir = outDir ?? env.WorkDir("doctor");
        Directory.CreateDirectory(dir);
        var reportPath = Path.Combine(dir, $"receipting-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        await File.WriteAllTextAsync(reportPath, report.ToString());

        AnsiConsole.Write(table);
        AnsiConsole.MarkupLine($"[grey]Report: {reportPath.EscapeMarkup()}[/]");
        return failures == 0 ? 0 : 1;
    }

    /// <summary>Where the resolved Dalrofen install keeps its receipting diagnostics.</summary>
    internal static string DiagnosticsFolder(DalrofenEnvironment env) =>
        Path.Combine(env.DbaPath, "diagnostics", "receipting");

    /// <summary>Every <c>.p</c> in <paramref name="folder"/>, by name; empty when the folder is missing.</summary>
    internal static IReadOnlyList<Diagnostic> Find(string folder) => !Directory.Exists(folder)
        ? []
        : Directory.GetFiles(folder, "*.p")
            .Order(StringComparer.OrdinalIgnoreCase)
            .Select(p => new Diagnostic(Path.GetFileNameWithoutExtension(p), p,
                File.ReadAllText(p).Contains("SESSION:PARAMETER", StringComparison.OrdinalIgnoreCase)))
            .ToList();

    /// <summary>
    /// The diagnostics to run: the named one (with <c>--param</c> when it needs one), or by default
    /// all that need no parameter. The error says why nothing can run.
    /// </summary>
    internal static (IReadOnlyList<Diagnostic> Run, string? Error) Select(IReadOnlyList<Diagnostic> found, string? name, string? param)
    {
        if (name is null)
        {
            if (param is not null) return ([], "--param goes with one named diagnostic: doctor receipting <diagnostic> --param <value>");
            var plain = found.Where(d => !d.NeedsParameter).ToList();
            return plain.Count > 0 ? (plain, null)
                : ([], "Every diagnostic here needs a parameter — name one: " + string.Join(", ", found.Select(d => d.Name)));
        }

        var named = found.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (named is null) return ([], $"No diagnostic '{name}'. Available: {string.Join(", ", found.Select(d => d.Name))}");
        if (named.NeedsParameter && param is null) return ([], $"'{named.Name}' needs a parameter: --param <value>");
        return ([named], null);
    }
}
