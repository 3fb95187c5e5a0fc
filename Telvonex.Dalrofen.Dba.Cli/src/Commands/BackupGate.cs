using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Infrastructure;
using Telvonex.Dalrofen.Dba.Infrastructure.Backup;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli.Commands;

/// <summary>
/// Walks a destructive command toward a verified backup.
///
/// Knowing the data changes is not consent to lose it. This is the difference
/// between a tool that does things and a tool that does things <i>for you</i>:
/// most of the estate is hours old, and the few databases somebody forgot to
/// protect are the ones that turn a routine run into an enormous restore. The
/// gate does not forbid losing data — it makes you say so.
/// </summary>
internal static class BackupGate
{
    /// <summary>Passed to the command itself for mass changes, whose <c>--apply</c> would otherwise be the bypass.</summary>
    public const string SkipFlag = "--skip-backup-check";

    /// <summary>
    /// Check the precondition, and if it is not met, offer to do the work that
    /// would make it met — then do it. A command with no precondition, and one
    /// that is dry-running, are waved through untouched.
    /// </summary>
    /// <returns>
    /// <see cref="Outcome.Stop"/> — the caller must stop, and say nothing more.
    /// Either the user declined, or the backup they agreed to did not happen.
    /// </returns>
    public static async Task<Outcome> CheckAsync(
        IServiceProvider services, string command, string? sub,
        IReadOnlyList<string> databases, string[] args)
    {
        // Commands without a backup precondition skip the gate entirely, before the skip flag is
        // looked at or the environment is resolved.
        if (BackupPrecondition.Find(command, sub) is null) return Outcome.Proceed;

        // Exact match only; a flag written with a value or in another case does not count.
        if (args.Any(a => a == SkipFlag))
        {
            AnsiConsole.MarkupLine("[yellow]⚠ --skip-backup-check: running without checking for a recent backup.[/]");
            return Outcome.Proceed;
        }

        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        // A missing environment or backup path is passed on as null, and Standing then reports
        // every database as unbacked.
        var standing = Standing(env?.BackupPath, databases);

        // The age limit is 24 hours; a backup taken 30 hours ago counts as stale and opens the
        // prompt.
        var decision = BackupPrecondition.Decide(command, sub, standing, BackupPrecondition.DefaultMaxAgeHours);
        if (decision.Verdict == BackupVerdict.Satisfied)
        {
            AnsiConsole.MarkupLine("[green]✓[/] [grey]Backed up " + Markup.Escape(BackupPrecondition.DescribeAge(decision.WorstAgeHours)) + " — a copy of the current data exists.[/]");
            return Outcome.Proceed;
        }

        return await HandleMissingAsync(services, decision, env?.BackupPath);
    }

    /// <summary>
    /// <para>
    /// Every database, backed or not.
    /// </para>
    ///
    /// <para>
    /// Only <c>.bkp</c> files are considered: the backup folder also holds the
    /// rotated <c>backups.manifest.*.json</c> copies, and because the filename is
    /// <c>&lt;db&gt;_&lt;timestamp&gt;</c>, a manifest can sort <i>after</i> every
    /// <c>.bkp</c>, so
    /// <see cref="Telvonex.Dalrofen.Dba.Core.DashboardRollups.NewestBackupsPerDb"/>'s
    /// "later filename wins" would keep the manifest's JSON mtime instead of
    /// the real backup's.
    /// </para>
    /// </summary>
    private static IReadOnlyList<BackupStanding> Standing(string? backupPath, IReadOnlyList<string> databases)
    {
        if (string.IsNullOrWhiteSpace(backupPath) || !Directory.Exists(backupPath))
        {
            // No watched folder ⇒ nothing to be backed-up-to. Report every
            // database as unbacked, which is the truthful answer and gives the
            // prompt something to offer to fix.
            return databases.Select(d => new BackupStanding(d, null)).ToList();
        }

        var dir = new DirectoryInfo(backupPath);
        var all = dir.GetFiles("*.bkp").Select(f => (f.Name, f.Length, f.LastWriteTimeUtc));
        var cold = BackupFolder.ColdCopies(backupPath, databases);

        var now = DateTime.UtcNow;
        // AgeDays is turned into hours for the decision, so 1.5 days becomes 36 hours. A database
        // with no backup found gets a null age.
        return DashboardRollups.NewestBackupsPerDb(all, databases, cold)
            .Select(b => new BackupStanding(b.Database, b.Found ? b.AgeDays(now) * 24 : null))
            .ToList();
    }

    private static async Task<Outcome> HandleMissingAsync(IServiceProvider services, BackupDecision decision, string? backupPath)
    {
        var gated = decision.Gated;

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[red]✗ No recent backup.[/]");
        AnsiConsole.MarkupLine("[grey]" + Markup.Escape(gated.Why) + "[/]");
        AnsiConsole.WriteLine();

        // Only the databases that are actually stale or unbacked. The rest are
        // fine and listing them would bury the ones that stopped everything.
        foreach (var s in decision.Standing.Where(s => !s.HasBackup || s.AgeHours > decision.MaxAgeHours))
            AnsiConsole.MarkupLine($"   [yellow]{Markup.Escape(s.Database.ToUpperInvariant())}[/] [grey]— {BackupPrecondition.DescribeAge(s.AgeHours)}[/]");

        AnsiConsole.WriteLine();

        // Without an interactive console nobody can answer the prompt, so unattended runs always
        // stop here and never proceed by default.
        if (!AnsiConsole.Profile.Capabilities.Interactive)
        {
            AnsiConsole.MarkupLine("[red]Refusing to run unattended without a recent backup.[/]");
            AnsiConsole.MarkupLine("[grey]Take one first ([cyan]dalrofen-dba backup online -x[/]), or pass [cyan]" + SkipFlag + "[/].[/]");
            return Outcome.Stop;
        }

        // The accept label is worded after the change kind and is compared as a string below, so
        // the text shown and the text compared must stay the same value.
        var accept = gated.Kind == ChangeKind.Destructive
            ? "Continue anyway — I accept losing the current data"
            : "Continue anyway — I accept there is no way back";

        var choice = AnsiConsole.Prompt(new SelectionPrompt<string>()
            .Title("How would you like to proceed?")
            .AddChoices("Back up now, then continue", "Cancel — do nothing", accept));

        if (choice == "Cancel — do nothing")
        {
            AnsiConsole.MarkupLine("[grey]Cancelled — nothing was changed.[/]");
            return Outcome.Stop;
        }

        if (choice == accept)
        {
            AnsiConsole.MarkupLine("[yellow]⚠ Continuing without a backup, on your explicit confirmation.[/]");
            return Outcome.Proceed;
        }

        // Anything other than Cancel or accept means back up now; RunBackupAsync decides whether
        // the command goes on.
        return await RunBackupAsync(services, decision, backupPath);
    }

    /// <summary>
    /// <para>The backup that was agreed to.</para>
    ///
    /// <para>
    /// <b>Online, for the databases that are running. Offline only for the
    /// ones that are not.</b> An offline backup stops a database — so doing it
    /// for all of them would take every database in the estate down just to
    /// make room for a change to one, and a change to one is the common case.
    /// That is a bigger incident than the one this gate exists to prevent.
    /// </para>
    /// </summary>
    private static async Task<Outcome> RunBackupAsync(IServiceProvider services, BackupDecision decision, string? backupPath)
    {
        // Same filter as the listing in HandleMissingAsync, so exactly the databases the operator
        // was shown are backed up; ones already recent are not copied again.
        var targets = decision.Standing.Where(s => !s.HasBackup || s.AgeHours > decision.MaxAgeHours).Select(s => s.Database).ToArray();

        AnsiConsole.MarkupLine($"[grey]Backing up {Markup.Escape(string.Join(", ", targets))} to {Markup.Escape(backupPath ?? "the configured backup path")}…[/]");

        var ports = await services.GetRequiredService<OeProcessManager>().GetAllPortStatusAsync();
        // Running means an open Progress broker port whose name matches ignoring case. Every other
        // target, including one whose port is open under another broker type, falls into stopped
        // and gets a file-level copy.
        var running = targets.Where(db => ports.Any(p => p.IsOpen && p.BrokerType == BrokerType.FourGL && string.Equals(p.DatabaseName, db, StringComparison.OrdinalIgnoreCase))).ToArray();
        // The case-insensitive Except keeps each database in exactly one group, so none is backed
        // up twice or skipped over a casing difference.
        var stopped = targets.Except(running, StringComparer.OrdinalIgnoreCase).ToArray();

        if (running.Length > 0)
            AnsiConsole.MarkupLine("[grey]This is an online backup for the running databases — people can keep working.[/]");
        else
            AnsiConsole.MarkupLine("[grey]This is a file-level copy — the databases are stopped and stay stopped.[/]");

        if (running.Length > 0 && stopped.Length > 0)
            AnsiConsole.MarkupLine("[grey]The stopped databases are copied file-level and are left stopped.[/]");

        var backupSvc = services.GetRequiredService<BackupService>();
        long sizeBytes = 0;
        try
        {
            // Online goes first, and a failure returns before any offline copy starts, so a
            // partial run never reports success.
            if (running.Length > 0)
            {
                var online = await AnsiConsole.Status().Spinner(Spinner.Known.Dots)
                    .StartAsync("Backing up…", async _ => await backupSvc.RunOnlineBackupAsync(running, backupPath, null));
                if (!online.Succeeded) return Failed(online);
                // SizeBytes may be null; it then adds nothing, and a total of zero drops the size
                // suffix from the closing line.
                sizeBytes += online.SizeBytes ?? 0;
            }

            if (stopped.Length > 0)
            {
                var offline = await AnsiConsole.Status().Spinner(Spinner.Known.Dots)
                    .StartAsync("Copying stopped databases…", async _ => await backupSvc.RunOfflineBackupAsync(stopped, backupPath));
                if (!offline.Succeeded) return Failed(offline);
                sizeBytes += offline.SizeBytes ?? 0;
            }
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine("[red]✗ Backup failed: " + Markup.Escape(ex.Message) + "[/]");
            AnsiConsole.MarkupLine("[grey]Not continuing — the protection you asked for is not there.[/]");
            return Outcome.Stop;
        }

        // FormatBytes output is escaped because it is put into markup.
        var suffixText = sizeBytes > 0 ? $" ({HomeStatusBuilder.FormatBytes(sizeBytes)})" : "";
        AnsiConsole.MarkupLine($"[green]✓[/] Backed up {targets.Length} database(s){Markup.Escape(suffixText)} — continuing.");
        AnsiConsole.WriteLine();
        return Outcome.Proceed;

        static Outcome Failed(BackupJob job)
        {
            AnsiConsole.MarkupLine("[red]✗ Backup did not succeed: " + Markup.Escape(job.ErrorMessage ?? "see the run log") + "[/]");
            // Only databases without a backup file path are listed, as those are the ones the job
            // did not write.
            foreach (var r in job.DatabaseResults.Where(r => string.IsNullOrWhiteSpace(r.BackupFilePath)))
                AnsiConsole.MarkupLine("   [red]" + Markup.Escape(r.DatabaseName) + "[/]");
            AnsiConsole.MarkupLine("[grey]Not continuing — the protection you asked for is not there.[/]");
            return Outcome.Stop;
        }
    }

    public enum Outcome
    {
        Proceed,
        Stop,
    }
}
