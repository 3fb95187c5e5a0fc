using System.Security.Principal;
using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure.Backup;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Infrastructure.Scheduling;
using Telvonex.Dalrofen.Dba.Infrastructure.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Trace;
using Spectre.Console;
using TableExtensions = Spectre.Console.TableExtensions;
using StringExtensions = Spectre.Console.StringExtensions;

namespace Telvonex.Dalrofen.Dba.Cli;

internal partial class Program
{
    // ── Handlers for the ops subcommands ──

    static async Task<int> RunConfigBackupAsync(IServiceProvider services, string[] args)
    {
        var dryRun = CommandHelpers.IsDryRun(args);
        var output = CommandHelpers.ParseFlag(args, "--output", "-o");
        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        // A null environment means resolution failed and has already been reported; exit code 1
        // with no further output.
        if (env is null) return 1;

        var configBackup = services.GetRequiredService<ConfigBackupService>();

        if (dryRun)
        {
            AnsiConsole.Write(new Rule("[bold yellow]Config Backup — Dry Run[/]").RuleStyle("yellow"));
            CommandHelpers.ShowDryRunBanner("backup config");
            var files = configBackup.Preview();
            if (files.Count == 0)
            {
                AnsiConsole.MarkupLine("[yellow]No config files found to back up.[/]");
                return 0;
            }
            var preview = new Table().Title("[bold yellow]Files That Would Be Backed Up[/]")
                .AddColumn("File").AddColumn("Size");
            // At most 40 rows are listed; with 55 files the table shows 40 and a "... and 15 more"
            // row, while the totals below still count all 55.
            foreach (var (name, size) in files.Take(40))
                preview.AddRow("[yellow]" + name.EscapeMarkup() + "[/]", CommandHelpers.FormatBytes(size));
            if (files.Count > 40) preview.AddRow($"[grey]... and {files.Count - 40} more[/]", "");
            AnsiConsole.Write(preview);
            AnsiConsole.WriteLine();
            // The total sums every file's size, not just the 40 rows shown.
            AnsiConsole.MarkupLine($"[yellow]Would back up [bold]{files.Count} files[/] ({CommandHelpers.FormatBytes(files.Sum(f => f.Item2))} total)[/]");
            AnsiConsole.MarkupLine("[grey]Add --execute to create the backup.[/]");
            return 0;
        }

        AnsiConsole.Write(new Rule("[bold cyan]Config Backup[/]").RuleStyle("grey"));
        // Spectre's Status spinner holds the console until the backup finishes, so no other output
        // is written while it runs.
        var zip = await AnsiConsole.Status().Spinner(Spinner.Known.Dots)
            .StartAsync("Backing up configuration files...", async _ => await configBackup.BackupToZipAsync(output));
        var info = new FileInfo(zip);
        AnsiConsole.MarkupLine("[green]✓ Config backup created:[/]");
        AnsiConsole.MarkupLine($"   [cyan]{zip.EscapeMarkup()}[/]");
        // The count re-collects the config file list and keeps only paths that exist now, so it
        // can differ from the dry-run preview if files were absent.
        AnsiConsole.MarkupLine($"   [grey]{CommandHelpers.FormatBytes(info.Length)} — {configBackup.CollectConfigFiles().Count(f => File.Exists(f.Item2))} files[/]");
        return 0;
    }

    // ── Handlers for the lifecycle / safety subcommands ──

    /// <summary>
    /// The deliberate confirmation a destructive command demands when run with -y:
    /// the operator names the host, instead of standing in front of it.
    ///
    /// Named and matching: a runbook or a CI job said which
    /// machine it meant, so we believe it. Named and not matching: refuse, and say so
    /// plainly — this is the failure a script exists to prevent.
    /// </summary>
    static bool HostConfirmed(string[] args, string what)
    {
        var named = CommandHelpers.ParseFlag(args, "--confirm-host");
        var verdict = HostConfirmationPolicy.Evaluate(
            AnsiConsole.Profile.Capabilities.Interactive,
            named,
            Environment.MachineName);

        // Only a refusal or a missing name reaches the messages below; any verdict that may
        // proceed returns at once, printing nothing.
        if (verdict.MayProceed) return true;

        AnsiConsole.WriteLine();

        // WrongHost means a host was named and it differs from this machine; every other
        // non-proceeding verdict is treated as "no host named".
        if (verdict.Verdict == HostConfirmationVerdict.WrongHost)
        {
            AnsiConsole.MarkupLine($"[red]✗ This command names {verdict.Named.EscapeMarkup()}, but this machine is {verdict.ThisHost.EscapeMarkup()}.[/]");
            AnsiConsole.MarkupLine("[grey]Refusing — it was written for a different host. Nothing was changed.[/]");
        }
        else
        {
            AnsiConsole.MarkupLine($"[red]✗ {what} unattended must name the host it will overwrite.[/]");
            AnsiConsole.MarkupLine($"[grey]Add [cyan]--confirm-host {verdict.ThisHost.EscapeMarkup()}[/] if this is the machine you mean.[/]");
            AnsiConsole.MarkupLine("[grey]A destructive line pasted from a runbook otherwise runs wherever it lands.[/]");
        }

        return false;
    }

    static async Task<int> RunRestoreAsync(IServiceProvider services, string[] args)
    {
        var dryRun = CommandHelpers.IsDryRun(args);
        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        // Resolved before the --all branch, so both single and whole-box restores stop here when
        // no environment is found.
        if (env is null) return 1;

        // --all for the whole box (the disaster-recovery shape); a database name for a
        // single one (the one being repaired).
        if (args.Any(a => a is "--all" or "-a"))
            return await RunRestoreAllAsync(services, args);

        // The first argument not starting with '-' is taken as the database name, so a flag value
        // placed before it (e.g. "--file x dalrofen") would be read as the name instead.
        var dbName = args.FirstOrDefault(a => !a.StartsWith('-'));
        var backupFile = CommandHelpers.ParseFlag(args, "--file", "-f");

        if (string.IsNullOrWhiteSpace(dbName) || string.IsNullOrWhiteSpace(backupFile))
        {
            AnsiConsole.MarkupLine("[red]Usage: dalrofen-dba restore <database> --file <backup_path> [[--execute]][/]");
            AnsiConsole.MarkupLine("       dalrofen-dba restore --all [[--from <dir>]] [[--execute]]");
            AnsiConsole.MarkupLine("  e.g. dalrofen-dba restore dalrofen --file C:\\backups\\dalrofen_20250101_120000.bkp");
            AnsiConsole.MarkupLine("       dalrofen-dba restore --all --from D:\\backups   [grey]# newest backup per database[/]");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[grey]Unattended (--yes) restores must add [cyan]--confirm-host <machine>[/] — a destructive[/]");
            AnsiConsole.MarkupLine("[grey]line pasted from a runbook otherwise runs wherever it lands.[/]");
            AnsiConsole.MarkupLine("[grey]--all options: --from <dir> (default: configured backupPath), --db a,b to limit,[/]");
            AnsiConsole.MarkupLine("[grey]--max-spread <hours> for how far apart the set may be taken (default 12),[/]");
            AnsiConsole.MarkupLine("[grey]--allow-missing / --allow-mixed to proceed past an incomplete or mixed-age set.[/]");
            return 1;
        }

        if (dryRun)
        {
            AnsiConsole.Write(new Rule("[bold yellow]Restore — Dry Run[/]").RuleStyle("yellow"));
            CommandHelpers.ShowDryRunBanner($"restore {dbName} --file {backupFile}");
            var shutdownExe = Path.Combine(env.BinPath, "_mprshut.exe");
            var brokerExe = Path.Combine(env.BinPath, "_mprosrv.exe");
            var dbPath = Path.Combine(env.DbDataPath, dbName);
            var cluster = CommandHelpers.ResolveCluster(services);
            var addr = MachineInfo.BestAddress;
            AnsiConsole.MarkupLine("[bold yellow]Would execute:[/]");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("  [bold]Step 1: Stop database[/]");
            AnsiConsole.MarkupLine($"    [grey]{shutdownExe.EscapeMarkup()} -db {dbPath.EscapeMarkup()} -by[/]");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("  [bold]Step 2: Restore from backup[/]");
            // The extension alone picks the restore tool shown: ".bkp" in any case previews
            // prorest, anything else previews a copy.
            if (backupFile.EndsWith(".bkp", StringComparison.OrdinalIgnoreCase))
            {
                var prorest = Path.Combine(env.BinPath, "prorest.exe");
                AnsiConsole.MarkupLine($"    [grey]{prorest.EscapeMarkup()} \"{dbPath.EscapeMarkup()}\" \"{backupFile.EscapeMarkup()}\"[/]");
            }
            else
            {
                AnsiConsole.MarkupLine($"    [grey]procopy {backupFile.EscapeMarkup()} → {dbPath.EscapeMarkup()}[/]");
            }
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("  [bold]Step 3: Restart database[/]");
            // Build the broker args from the database's real config,
            // so the dry run previews exactly how the instance will actually start.
            cluster.Databases.TryGetValue(dbName, out var inst);
            if (inst is not null)
            {
                var brokerArgs = BrokerArgsBuilder.BuildPrimaryArgs(inst, dbPath, addr);
                AnsiConsole.MarkupLine($"    [grey]{brokerExe.EscapeMarkup()} {brokerArgs.EscapeMarkup()}[/]");
            }
            else
            {
                AnsiConsole.MarkupLine($"    [grey]{brokerExe.EscapeMarkup()} -db {dbPath.EscapeMarkup()} (unknown database — no broker config)[/]");
            }
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine($"[yellow]Would restore [bold]{dbName}[/] from [bold]{backupFile.EscapeMarkup()}[/][/]");
            AnsiConsole.MarkupLine("[grey]Add --execute to apply.[/]");
            return 0;
        }

        // The cluster is resolved for its side effects only; the result is discarded because
        // BackupService does the restore by name.
        _ = CommandHelpers.ResolveCluster(services);
        var backupSvc = services.GetRequiredService<BackupService>();

        AnsiConsole.Write(new Rule("[bold red]Restore Database[/]").RuleStyle("red"));
        AnsiConsole.MarkupLine($"[yellow]WARNING: This will stop {dbName}, overwrite its data, and restart it.[/]");
        AnsiConsole.MarkupLine($"  Database:  [cyan]{dbName}[/]");
        AnsiConsole.MarkupLine($"  Source:    [cyan]{backupFile.EscapeMarkup()}[/]");
        // -y, --force and -q skip only the interactive prompt; HostConfirmed below still stops an
        // unattended run that does not name this machine.
        if (!args.Any(a => a is "--yes" or "-y" or "--force" or "--quiet" or "-q")
            && !AnsiConsole.Confirm("Are you sure you want to restore?", false))
            return 0;

        // A restore overwrites the database with older data, so it is held to the
        // same standard as a backup — see BackupGate.
        if (!HostConfirmed(args, "A restore")) return 1;
        // Runs only after the operator has confirmed and the host check has passed, so a refused
        // or cancelled restore never reaches the backup gate.
        if (await BackupGate.CheckAsync(services, "restore", dbName, [dbName], args) == BackupGate.Outcome.Stop)
            return 1;

        var ok = await AnsiConsole.Status().Spinner(Spinner.Known.Dots)
            .StartAsync($"Restoring {dbName}...", async _ =>
                await backupSvc.RestoreAsync(dbName, backupFile));

        if (ok)
            AnsiConsole.MarkupLine($"[green]✓ {dbName} restored successfully.[/]");
        else
            AnsiConsole.MarkupLine($"[red]✗ Restore failed for {dbName}.[/]");
        // The exit code follows the restore result alone: 0 on success, 1 on failure, so scripts
        // can branch on it.
        return ok ? 0 : 1;
    }

    // Installing one half of AI housekeeping on a host that has no automation is the
    // failure this exists to show: the extents fill, none is ever empty, and then the
    // database stops. It is observability, not enforcement.
    private static async Task WarnIfAiPartnerMissingAsync(TaskSchedulerService tsSvc, ScheduledJobKind job)
    {
        var partner = ScheduledJobs.Partner(job);
        // Jobs with no partner have nothing to warn about and return before the task list is
        // queried.
        if (partner is null) return;

        var result = await tsSvc.ListTasksAsync();
        // A failed listing means the partner's presence is unknown, so no warning is shown rather
        // than a possibly false one.
        if (!result.Success) return; // cannot tell — never guess at a warning
        // Any registered task whose command line runs the partner counts, whatever its name or
        // schedule.
        if (result.Tasks.Any(t => ScheduledJobs.CommandLineRuns(t.CommandLine, partner))) return;

        AnsiConsole.MarkupLine($"[yellow]⚠ No '{partner.Type}' task is registered on this host.[/]");
        // The message explains which half is missing: the switch without archiving, or archiving
        // without the switch.
        AnsiConsole.MarkupLine(job == ScheduledJobs.AiSwitch
            ? "[grey]Switching alone never frees an extent — the full ones accumulate until none is empty[/]"
            : "[grey]Archiving alone never fills the busy extent — nothing rotates without a switch[/]");
        AnsiConsole.MarkupLine("[grey]and the database stops. Schedule the other half too, e.g.:[/]");
        AnsiConsole.MarkupLine(job == ScheduledJobs.AiSwitch
            ? "  [cyan]dalrofen-dba schedule install --name \"AI Archive\" --type ai-archive --schedule daily --at 03:00 -x[/]"
            : "  [cyan]dalrofen-dba schedule install --name \"AI Switch\" --type ai-switch --schedule hourly -x[/]");
        AnsiConsole.WriteLine();
    }
}
