/*
 * Prints a shell completion script for bash or PowerShell to stdout. ExecuteAsync picks the shell
 * from the first argument and tries to load configuration so the database names come from the live
 * cluster in startup order. It passes that list to the matching generator. Each generator builds
 * the script text in a StringBuilder, keyed on the word before the cursor: subcommands, flag
 * values or database names plus "all", with the top-level commands as the fallback. Backup verbs
 * and schedule types are read from Core registries when the script is generated, so the script
 * reflects them as they were then.
 */
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Telvonex.Dalrofen.Dba.Cli.Commands;

/// <summary>
/// Keeps no instance state; ExecuteAsync is the only entry point, and the rest are static text
/// builders.
/// </summary>
internal sealed class CompletionCommand : ICommandHandler
{
    // The standalone command list offered at the top level.
    private static readonly string[] Commands =
    {
        "discover", "dashboard", "setup", "start", "stop", "restart", "status", "logs", "backup", "restore",
        "schedule", "schema", "profile", "config", "support", "health", "structure", "ai", "creds", "users",
        "doctor", "maintenance", "version", "help", "completion"
    };

    // Backup choices and schedule types come from the same Core registries the menu uses.

    private static string BackupVerbs() => string.Join(" ", Telvonex.Dalrofen.Dba.Core.Menu.MenuCatalog.BackupChoices.Select(a => a.Id));

    /// <summary>
    /// Joined with spaces for compgen -W; only the bash script uses it, for the word after --type
    /// or -t.
    /// </summary>
    private static string ScheduleTypes() => string.Join(" ", Telvonex.Dalrofen.Dba.Core.ScheduledJobs.All.Select(j => j.Type));

    public async Task<int> ExecuteAsync(IServiceProvider services, string[] args)
    {
        // Lowercased, so "PWSH" or "Bash" match too; with no argument the shell is bash.
        string shell = args.FirstOrDefault()?.ToLowerInvariant() ?? "bash";

        // Starts with the static names so any failure below still leaves a usable list.
        IReadOnlyList<string> databases = DatabaseCluster.CanonicalNames;
        try
        {
            ConfigManager config = services.GetRequiredService<ConfigManager>();
            // Configuration must be loaded before the cluster is resolved; an exception from
            // either step lands in the empty catch and the static list stays.
            await config.LoadAsync(null, null);
            // Materialised with ToList so the names are read once, inside the try.
            databases = CommandHelpers.ResolveCluster(services).StartupOrder().Select(d => d.Name).ToList();
        }
        catch { /* fall back to the static catalogue */ }

        // Compared after lowercasing; "pwsh", "powershell" and "ps" all select the PowerShell
        // script.
        if (shell == "bash")
        {
            Console.WriteLine(GenerateBash(databases));
        }
        else if (shell is "pwsh" or "powershell" or "ps")
        {
            Console.WriteLine(GeneratePwsh(databases));
        }
        else
        {
            // An unknown shell writes only to stderr and exits 1, so redirecting stdout into a
            // profile file gets no partial script.
            Console.Error.WriteLine($"Unknown shell: {shell}. Use 'bash' or 'pwsh'.");
            return 1;
        }

        return 0;
    }

    private static string GenerateBash(IReadOnlyList<string> databases)
    {
        // compgen -W takes a space-separated word list; names ["a","b"] become "a b all".
        string dbNames = string.Join(" ", databases.Append("all"));
        string cmdNames = string.Join(" ", Commands);

        System.Text.StringBuilder sb = new();
        sb.AppendLine("# dalrofen-dba bash completion");
        sb.AppendLine("_dalrofen_dba() {");
        sb.AppendLine("    local cur prev words cword");
        // _init_completion comes from the bash-completion package; if it fails the function
        // returns with no suggestions.
        sb.AppendLine("    _init_completion || return");
        sb.AppendLine("    cur=\"${COMP_WORDS[COMP_CWORD]}\"");
        sb.AppendLine("    prev=\"${COMP_WORDS[COMP_CWORD-1]}\"");
        sb.AppendLine();
        // Only the previous word is checked, so suggestions depend on the word just before the
        // cursor, not the whole line.
        sb.AppendLine("    case \"$prev\" in");
        sb.AppendLine("        setup)    COMPREPLY=($(compgen -W \"generate wizard validate shortcuts ports firewall odbc config keygen\" -- \"$cur\")); return ;;");
        sb.AppendLine("        support)  COMPREPLY=($(compgen -W \"--output\" -- \"$cur\")); return ;;");
        sb.AppendLine("        dashboard) COMPREPLY=($(compgen -W \"--live\" -- \"$cur\")); return ;;");
        // Because case stops at the first matching pattern, the word after backup completes to
        // these verbs.
        sb.AppendLine($"        backup)   COMPREPLY=($(compgen -W \"{BackupVerbs()}\" -- \"$cur\")); return ;;");
        sb.AppendLine("        schema)   COMPREPLY=($(compgen -W \"update compare status migrate apply record absorb manifest init\" -- \"$cur\")); return ;;");
        sb.AppendLine("        structure) COMPREPLY=($(compgen -W \"status capture extend repair relocate\" -- \"$cur\")); return ;;");
        sb.AppendLine("        maintenance) COMPREPLY=($(compgen -W \"start end status abort renew watchdog --services --reason --max-duration --skip-backup\" -- \"$cur\")); return ;;");
        sb.AppendLine("        ai)       COMPREPLY=($(compgen -W \"status enable switch archive\" -- \"$cur\")); return ;;");
        sb.AppendLine("        creds)    COMPREPLY=($(compgen -W \"set status clear rotate\" -- \"$cur\")); return ;;");
        sb.AppendLine("        profile)  COMPREPLY=($(compgen -W \"list add remove activate\" -- \"$cur\")); return ;;");
        sb.AppendLine("        config)   COMPREPLY=($(compgen -W \"show\" -- \"$cur\")); return ;;");
        sb.AppendLine("        completion) COMPREPLY=($(compgen -W \"bash pwsh\" -- \"$cur\")); return ;;");
        sb.AppendLine("        schedule) COMPREPLY=($(compgen -W \"install list remove\" -- \"$cur\")); return ;;");
        // Flag values are keyed on the flag itself, so "--type " offers the schedule types
        // wherever it appears.
        sb.AppendLine($"        --type|-t) COMPREPLY=($(compgen -W \"{ScheduleTypes()}\" -- \"$cur\")); return ;;");
        sb.AppendLine("        --schedule|-s) COMPREPLY=($(compgen -W \"hourly daily weekly monthly\" -- \"$cur\")); return ;;");
        sb.AppendLine($"        restore)  COMPREPLY=($(compgen -W \"--all --from --file --confirm-host --skip-backup-check {dbNames}\" -- \"$cur\")); return ;;");
        sb.AppendLine("        start|stop|restart|logs|backup|status)");
        sb.AppendLine($"            COMPREPLY=($(compgen -W \"{dbNames}\" -- \"$cur\")); return ;;");
        sb.AppendLine("        discover) COMPREPLY=($(compgen -W \"databases scripts\" -- \"$cur\")); return ;;");
        sb.AppendLine("    esac");
        sb.AppendLine();
        // Reached when no case matched: the top-level commands plus the global flags.
        sb.AppendLine($"    COMPREPLY=($(compgen -W \"{cmdNames} --execute -x --quiet -q --json -j --output -o --db -d --all --from --log-file --no-log\" -- \"$cur\"))");
        sb.AppendLine("}");
        sb.AppendLine("complete -F _dalrofen_dba dalrofen-dba");
        // complete -F also binds the function to dotnet, so it answers for every dotnet command
        // line.
        sb.AppendLine("complete -F _dalrofen_dba dotnet");
        return sb.ToString();
    }

    private static string GeneratePwsh(IReadOnlyList<string> databases)
    {
        // Joined with "', '" and wrapped in @('...') at the use site, so a and b become @('a',
        // 'b', 'all').
        string dbNames = string.Join("', '", databases.Append("all"));
        string cmdNames = string.Join("', '", Commands);

        System.Text.StringBuilder sb = new();
        sb.AppendLine("# dalrofen-dba PowerShell completion");
        // -Native registers the block for external executables under all three names.
        sb.AppendLine("Register-ArgumentCompleter -Native -CommandName dalrofen-dba,dalrofen-dba.exe,dotnet -ScriptBlock {");
        sb.AppendLine("    param($wordToComplete, $commandAst, $cursorPosition)");
        sb.AppendLine($"    $cmds = @('{cmdNames}')");
        sb.AppendLine("    $globalFlags = @('--execute', '-x', '--quiet', '-q', '--json', '-j', '--all', '--from', '--confirm-host', '--skip-backup-check', '--log-file', '--no-log')");
        sb.AppendLine();
        // Splitting on whitespace ignores quoting. When the cursor follows a space an empty token
        // is appended as the last token, and index -2 is the word just typed.
        sb.AppendLine("    $tokens = $commandAst.ToString() -split '\\s+'");
        sb.AppendLine("    if ($wordToComplete -eq '') { $tokens += '' }");
        // Example: "dalrofen-dba start " splits to two tokens plus the appended empty one, so prev
        // is 'start'. "dalrofen-dba st" has only two tokens, so prev is '' and the default branch
        // lists commands matching st*.
        sb.AppendLine("    $prev = if ($tokens.Count -ge 3) { $tokens[-2] } else { '' }");
        sb.AppendLine();
        // -like is case-insensitive by default, so each branch offers a case-insensitive prefix
        // match on the word being typed.
        sb.AppendLine("    switch ($prev) {");
        sb.AppendLine("        'setup'    { @('generate', 'wizard', 'validate', 'shortcuts', 'ports', 'firewall', 'odbc', 'config', 'keygen') | Where-Object { $_ -like \"$wordToComplete*\" } }");
        sb.AppendLine("        'dashboard' { @('--live') | Where-Object { $_ -like \"$wordToComplete*\" } }");
        // Built inline rather than through BackupVerbs because PowerShell needs a quoted,
        // comma-separated array, not a space-separated string.
        sb.AppendLine($"        'backup'   {{ @('{string.Join("', '", Telvonex.Dalrofen.Dba.Core.Menu.MenuCatalog.BackupChoices.Select(a => a.Id))}') | Where-Object {{ $_ -like \"$wordToComplete*\" }} }}");
        sb.AppendLine("        'schema'   { @('update', 'compare', 'status', 'migrate', 'apply', 'record', 'absorb', 'manifest', 'init') | Where-Object { $_ -like \"$wordToComplete*\" } }");
        sb.AppendLine("        'profile'  { @('list', 'add', 'remove', 'activate') | Where-Object { $_ -like \"$wordToComplete*\" } }");
        sb.AppendLine("        'structure' { @('status', 'capture', 'extend', 'repair', 'relocate') | Where-Object { $_ -like \"$wordToComplete*\" } }");
        sb.AppendLine("        'maintenance' { @('start', 'end', 'status', 'abort', 'renew', 'watchdog') | Where-Object { $_ -like \"$wordToComplete*\" } }");
        sb.AppendLine("        'discover' { @('databases', 'scripts') | Where-Object { $_ -like \"$wordToComplete*\" } }");
        sb.AppendLine($"        'start' {{ @('{dbNames}') | Where-Object {{ $_ -like \"$wordToComplete*\" }} }}");
        sb.AppendLine($"        'stop' {{ @('{dbNames}') | Where-Object {{ $_ -like \"$wordToComplete*\" }} }}");
        sb.AppendLine($"        'restart' {{ @('{dbNames}') | Where-Object {{ $_ -like \"$wordToComplete*\" }} }}");
        sb.AppendLine("        'ai'       { @('status', 'enable', 'switch', 'archive') | Where-Object { $_ -like \"$wordToComplete*\" } }");
        sb.AppendLine("        'creds'    { @('set', 'status', 'clear', 'rotate') | Where-Object { $_ -like \"$wordToComplete*\" } }");
        sb.AppendLine("        'config'   { @('show') | Where-Object { $_ -like \"$wordToComplete*\" } }");
        sb.AppendLine("        'completion' { @('bash', 'pwsh') | Where-Object { $_ -like \"$wordToComplete*\" } }");
        // Used when prev matched no label, including the first word after the command.
        sb.AppendLine("        default    { ($cmds + $globalFlags) | Where-Object { $_ -like \"$wordToComplete*\" } }");
        sb.AppendLine("    }");
        sb.AppendLine("}");
        return sb.ToString();
    }
}
