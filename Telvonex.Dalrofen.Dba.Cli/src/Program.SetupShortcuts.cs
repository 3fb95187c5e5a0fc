/*
 * Implements two setup subcommands on the partial Program: building shortcut launchers, and
 * generating a license key with optional deployment. SetupShortcutsAsync resolves the environment
 * and flags, copies icon files into a machine-local folder when needed, asks ShortcutPlanner for
 * entries, and validates each one into a plan table. Unless it is a dry run, it then writes each
 * entry through ShellShortcutWriter. SetupKeyGenAsync resolves the environment, cluster and
 * credentials, runs KeyGenerator, and with --deploy passes the result to TryDeployKeyAsync, which
 * copies key.r into the setup directory. Both commands return 0 on success and 1 on any failure.
 */
using Spectre.Console;
using Microsoft.Extensions.DependencyInjection;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Configuration.Generators;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure;
using Telvonex.Dalrofen.Dba.Infrastructure.Licensing;
using Telvonex.Dalrofen.Dba.Infrastructure.Shortcuts;
using Telvonex.Dalrofen.Dba.Cli.Commands;

namespace Telvonex.Dalrofen.Dba.Cli;

internal partial class Program
{
    /// <summary>
    /// setup shortcuts — create machine-local .lnk shortcuts for the
    /// Dalrofen application logins plus the DBA tool itself, so developers and
    /// end-users never have to type a -cpf/-cpp. Dry-run unless --execute.
    /// </summary>
    private static async Task<int> SetupShortcutsAsync(IServiceProvider services, string[] args)
    {
        // A null environment ends the command with 1 before any flag is read.
        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (env is null) return 1;

        var dryRun = CommandHelpers.IsDryRun(args);
        // Without --output or -o, links go to the environment's "shortcuts" work folder.
        var outputDir = CommandHelpers.ParseFlag(args, "--output", "-o") ?? env.WorkDir("shortcuts");
        // The value is lowercased so "APP" matches; null means every shortcut set is planned.
        var only = CommandHelpers.ParseFlag(args, "--only", "--set")?.ToLowerInvariant();
        // "application" is accepted as an alias for "app"; any other value stops the command here.
        if (only is { } && only is not ("app" or "application" or "dba"))
        {
            AnsiConsole.MarkupLine($"[red]Unknown --only value '{Markup.Escape(only)}'. Use 'app' or 'dba'.[/]");
            return 1;
        }

        // With the fallback name, Path.GetDirectoryName returns an empty string, not null, so
        // assetsDir becomes the relative "assets" under the current directory.
        var exePath = Environment.ProcessPath ?? "dalrofen-dba.exe";
        var exeDir = Path.GetDirectoryName(exePath) ?? ".";
        // The shipped icon assets sit beside the exe so site/ stays a pure site asset.
        var assetsDir = Path.Combine(exeDir, "assets");

        // A missing --icons flag is allowed and falls through to the Published source below.
        var iconsArg = CommandHelpers.ParseFlag(args, "--icons", "--icon")?.ToLowerInvariant();
        if (iconsArg is not (null or "published" or "site" or "shipped"))
        {
            AnsiConsole.MarkupLine($"[red]Unknown --icons value '{Markup.Escape(iconsArg)}'. Use 'published', 'site' or 'shipped'.[/]");
            return 1;
        }
        // Both null and "published" reach the discard arm and so select Published.
        var iconSource = iconsArg switch
        {
            "site"    => ShortcutPlanner.IconSource.Site,
            "shipped" => ShortcutPlanner.IconSource.Shipped,
            _         => ShortcutPlanner.IconSource.Published,
        };

        // Icons are published machine-locally, because a mapped
        // network drive is unreachable from the Windows shell that renders an
        // IconLocation (its token elevation makes a user-only mapping invisible).
        var publishedDir = SiteStatePaths.IconsDir();
        var legacyIconsDir = SiteStatePaths.LegacyIconsDir();

        // This one predicate is shared by the planner and by the plan-table checks, so both judge
        // file presence the same way.
        var validator = (Func<string, bool>)File.Exists;
        // For example, if publishedDir\x.ico is missing but assets\x.ico exists, the check passes.
        // The directory part must equal publishedDir as a string, ignoring case only.
        if (iconSource == ShortcutPlanner.IconSource.Published && dryRun)
        {
            // Dry run publishes nothing, so icons already in place count — and the
            // shipped mark still fills the slot the first time round.
            validator = p => File.Exists(p) ||
                (Path.GetDirectoryName(p)?.Equals(publishedDir, StringComparison.OrdinalIgnoreCase) == true &&
                 File.Exists(Path.Combine(assetsDir, Path.GetFileName(p))));
        }

        // Publish the icons FIRST so the links are written straight onto durable
        // files (and so a re-run on a box that once used a mapped drive self-heals).
        if (iconSource == ShortcutPlanner.IconSource.Published && !dryRun)
        {
            // A failed copy is only warned about. The command carries on, and any icon still
            // missing then shows up in the Checks column, because the validator is plain
            // File.Exists outside a dry run.
            try
            {
                Directory.CreateDirectory(publishedDir);
                // Icons missing from assets are skipped silently; overwrite refreshes copies left
                // by an earlier run.
                foreach (var name in ShortcutPlanner.IconFileNames)
                {
                    var src = Path.Combine(assetsDir, name);
                    if (File.Exists(src))
                        File.Copy(src, Path.Combine(publishedDir, name), overwrite: true);
                }
            }
            catch (Exception ex)
            {
                AnsiConsole.MarkupLine($"[yellow]⚠ Could not publish icons to {Markup.Escape(publishedDir)}: {Markup.Escape(ex.Message)}[/]");
            }
        }

        // The DBA entries below are checked with File.Exists directly, not with the dry-run
        // validator.
        var planner = new ShortcutPlanner(env, assetsDir, validator, publishedDir, legacyIconsDir);
        // A null --only value selects PlanAll; the DBA-only plan takes no icon source.
        var entries = only switch
        {
            "app" or "application" => planner.PlanApplicationShortcuts(iconSource),
            "dba"                  => planner.PlanDbaShortcuts(exePath, File.Exists),
            _                      => planner.PlanAll(exePath, File.Exists, iconSource),
        };

        // ── Plan table ───────────────────────────────────────────────────
        AnsiConsole.Write(new Rule(dryRun ? "[bold yellow]Setup Shortcuts — Dry Run[/]" : "[bold cyan]Setup Shortcuts[/]")
            .RuleStyle(dryRun ? "yellow" : "grey"));
        if (dryRun) CommandHelpers.ShowDryRunBanner("setup shortcuts");

        var plan = new Table().AddColumn("Shortcut").AddColumn("Runs").AddColumn("Icon").AddColumn("Checks");
        // This counts issues, not entries, so one shortcut with two missing references adds 2.
        var unresolved = 0;
        foreach (var s in entries)
        {
            var issues = ShellShortcutWriter.Validate(s, validator);
            unresolved += issues.Count;
            var check = issues.Count == 0 ? "[green]✓[/]" : $"[yellow]⚠ {Markup.Escape(string.Join("; ", issues))}[/]";
            // For a target C:\tools\foo.exe with arguments "-x", the column shows "foo.exe -x".
            var runs = Path.GetFileName(s.Target) + (string.IsNullOrEmpty(s.Arguments) ? "" : " " + s.Arguments);
            plan.AddRow(
                Markup.Escape(s.RelativePath),
                Markup.Escape(runs),
                s.IconPath is null ? "[grey](target's own)[/]" : Markup.Escape(Path.GetFileName(s.IconPath)),
                check);
        }
        AnsiConsole.Write(plan);
        AnsiConsole.MarkupLine($"[grey]Output directory:[/] [cyan]{Markup.Escape(outputDir)}[/]");
        if (iconSource == ShortcutPlanner.IconSource.Published)
        {
            AnsiConsole.MarkupLine(
                $"[grey]Icons {(dryRun ? "would be" : "")} published to:[/] [cyan]{Markup.Escape(publishedDir)}[/] " +
                "[grey](machine-local — Windows won't render an icon from a network path)[/]");
        }
        // Unresolved references only produce a warning; they never block writing or change the
        // result code.
        if (unresolved > 0)
        {
            AnsiConsole.MarkupLine(
                $"[yellow]⚠ {unresolved} reference(s) not found on this machine.[/] " +
                "[grey]Expected when generating for another host; otherwise run 'setup generate' first.[/]");
        }

        if (dryRun)
        {
            // Each entry yields one .lnk and one .bat, so the same count is shown twice. A dry run
            // returns 0 even when references are unresolved.
            AnsiConsole.MarkupLine($"[yellow]Would write {entries.Count} shortcut(s) + {entries.Count} .bat twin(s).[/]");
            AnsiConsole.MarkupLine("[grey]Add --execute to create them.[/]");
            return 0;
        }
        // The login shortcuts are .lnk files — a Windows shell link. On
        // Linux/macOS we still write the .bat twins, which is exactly the artifact an
        // operator can hand to a Windows host to run, and the part worth verifying.
        var canWriteLnk = OperatingSystem.IsWindows();
        if (!canWriteLnk)
            AnsiConsole.MarkupLine("[yellow].lnk creation needs Windows — writing the .bat twins only.[/]");

        // Writing uses the injected instance, while validation above used the static Validate.
        var writer = services.GetRequiredService<ShellShortcutWriter>();
        var wroteLnk = 0;
        var wroteBat = 0;
        var failed = 0;
        foreach (var s in entries)
        {
            if (canWriteLnk)
            {
                // A null path marks failure, and the error text is then expected to be set.
                var (wrote, error) = writer.Write(s, outputDir);
                if (wrote is not null)
                {
                    AnsiConsole.MarkupLine($"  [green]✓[/] {Markup.Escape(s.RelativePath)}");
                    wroteLnk++;
                }
                else
                {
                    AnsiConsole.MarkupLine($"  [red]✗ {Markup.Escape(s.RelativePath)} — {Markup.Escape(error!)}[/]");
                    failed++;
                }
            }

            // The double-click launcher an end-user actually reaches for. Written
            // beside the .lnk in the same flat folder.
            var (batWrote, batError) = writer.WriteBat(s, outputDir);
            if (batWrote is not null)
            {
                AnsiConsole.MarkupLine($"  [green]✓[/] {Markup.Escape(s.BatRelativePath)}");
                wroteBat++;
            }
            else
            {
                AnsiConsole.MarkupLine($"  [red]✗ {Markup.Escape(s.BatRelativePath)} — {Markup.Escape(batError!)}[/]");
                failed++;
            }
        }

        AnsiConsole.WriteLine();
        // On non-Windows hosts the first figure is always 0 of the entry count.
        AnsiConsole.MarkupLine($"[bold]{wroteLnk}/{entries.Count} shortcut(s) + {wroteBat} .bat twin(s) written[/] to [cyan]{Markup.Escape(outputDir)}[/]");
        if (wroteLnk + wroteBat > 0)
            AnsiConsole.MarkupLine("[grey]Copy them to the Desktop or the shortcuts share to deploy.[/]");
        // A failed .lnk or .bat write returns 1; unresolved references do not.
        return failed > 0 ? 1 : 0;
    }

    private static async Task<int> SetupKeyGenAsync(IServiceProvider services, string[] args)
    {
        // The dry-run flag is read before the environment is resolved.
        var dryRun = CommandHelpers.IsDryRun(args);

        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        if (env is null) return 1;

        // The cluster is resolved before credentials are; its return value is not used here.
        CommandHelpers.ResolveCluster(services);
        var creds = services.GetRequiredService<CredentialResolver>();
        var sqlCreds = await creds.ResolveAsync();

        // The resolved SQL credentials are defaults that --user/-u and --password/-p override.
        var username = CommandHelpers.ParseFlag(args, "--user", "-u") ?? sqlCreds.User;
        var password = CommandHelpers.ParseFlag(args, "--password", "-p") ?? sqlCreds.Password;
        // Both switches need an exact match and have no short forms.
        var keepSource = args.Any(a => a == "--keep-source");
        var deploy = args.Any(a => a == "--deploy");

        // This check runs before the dry-run branch, so a missing password fails a dry run too.
        if (string.IsNullOrWhiteSpace(password))
        {
            AnsiConsole.MarkupLine($"[red]✗ {Markup.Escape(CredentialResolver.MissingPasswordMessage("key generation"))}[/]");
            return 1;
        }

        if (dryRun)
        {
            AnsiConsole.Write(new Rule("[bold yellow]Generate License Key — Dry Run[/]").RuleStyle("yellow"));
            CommandHelpers.ShowDryRunBanner("setup keygen");
            AnsiConsole.MarkupLine($"[yellow]Would generate and compile key.p → key.r for user [cyan]{username}[/] into:[/]");
            AnsiConsole.MarkupLine($"   [grey]{Markup.Escape(Path.Combine(env.WorkRoot, "keys"))}[/]");
            if (deploy)
                AnsiConsole.MarkupLine($"[yellow]Would then deploy key.r into [cyan]{Markup.Escape(env.SetupPath)}[/] (existing key.r timestamp-backed-up first).[/]");
            else
                AnsiConsole.MarkupLine("[grey]Copy the resulting key.r into setup/ to deploy (or re-run with --deploy). Add --execute to generate.[/]");
            return 0;
        }

        AnsiConsole.Write(new Rule("[bold cyan]Generate License Key[/]").RuleStyle("grey"));

        var keyGen = services.GetRequiredService<KeyGenerator>();
        // The spinner covers the whole generate-and-compile call, and its result is returned as
        // is.
        var result = await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .StartAsync("Generating and compiling key...",
                async _ => await keyGen.GenerateAndCompileAsync(username, password, keepSource));

        if (result.Success)
        {
            AnsiConsole.MarkupLine($"[green]✓ key.r generated at {Markup.Escape(result.CompiledPath!)}[/]");
            if (keepSource)
                AnsiConsole.MarkupLine($"[grey]Source kept at {Markup.Escape(result.SourcePath!)}[/]");

            // Deployment is tried only after a successful generation. A failed deploy returns 1
            // even though key.r exists in the work folder.
            if (deploy && !await TryDeployKeyAsync(env, result, keepSource))
                return 1;
        }
        else
        {
            AnsiConsole.MarkupLine($"[red]✗ Key generation failed: {result.Error}[/]");
        }

        return result.Success ? 0 : 1;
    }

    /// <summary>
    /// --deploy: copy the compiled key.r into the site setup directory, timestamp-backing-up
    /// any existing key.r. The generator compiles into its work folder, not setup/,
    /// so this is a deliberate extra step.
    /// </summary>
    private static async Task<bool> TryDeployKeyAsync(DalrofenEnvironment env, KeyGenResult result, bool keepSource)
    {
        try
        {
            // The setup directory must already exist; it is never created here.
            if (string.IsNullOrWhiteSpace(env.SetupPath) || !Directory.Exists(env.SetupPath))
            {
                AnsiConsole.MarkupLine("[red]✗ Cannot deploy: no setup directory found for this environment.[/]");
                return false;
            }
            // A success result without an existing compiled file is refused rather than copied.
            if (string.IsNullOrWhiteSpace(result.CompiledPath) || !File.Exists(result.CompiledPath))
            {
                AnsiConsole.MarkupLine("[red]✗ Cannot deploy: no compiled key.r was produced.[/]");
                return false;
            }

            var target = Path.Combine(env.SetupPath, "key.r");
            if (File.Exists(target))
            {
                // The suffix uses local time at second resolution. Without overwrite, File.Copy
                // throws if a backup from the same second exists, and the general catch then
                // returns false before the live key.r is replaced.
                var backup = Path.Combine(env.SetupPath, $"key.r.bak-{DateTime.Now:yyyyMMdd-HHmmss}");
                File.Copy(target, backup);
                AnsiConsole.MarkupLine($"[grey]Existing key.r backed up to {Markup.Escape(backup)}[/]");
            }

            // The new key replaces the live one only after any backup has succeeded.
            File.Copy(result.CompiledPath, target, overwrite: true);
            AnsiConsole.MarkupLine($"[green]✓ key.r deployed to {Markup.Escape(target)}[/]");

            // key.p is copied only when it was kept and still exists; otherwise this step is
            // skipped without a message.
            if (keepSource && !string.IsNullOrWhiteSpace(result.SourcePath) && File.Exists(result.SourcePath))
            {
                var srcTarget = Path.Combine(env.SetupPath, "key.p");
                File.Copy(result.SourcePath, srcTarget, overwrite: true);
                AnsiConsole.MarkupLine($"[grey]key.p deployed to {Markup.Escape(srcTarget)}[/]");
            }

            // This is the method's only await and it is already complete, so the body runs
            // synchronously.
            await Task.CompletedTask;
            return true;
        }
        catch (UnauthorizedAccessException ex)
        {
            // SetupPath is known to be non-empty here, because the early check returns before
            // anything can throw.
            AnsiConsole.MarkupLine($"[red]✗ Cannot write to {Markup.Escape(env.SetupPath!)} — access denied. Re-run from an elevated shell.[/]");
            AnsiConsole.MarkupLine($"[grey]({Markup.Escape(ex.Message)}) The compiled key.r is still at {Markup.Escape(result.CompiledPath ?? "")} — copy it by hand.[/]");
            return false;
        }
        catch (Exception ex)
        {
            // Any other failure returns false, and the compiled key stays in the generator's work
            // folder.
            AnsiConsole.MarkupLine($"[red]✗ Key deploy failed: {Markup.Escape(ex.Message)}[/]");
            return false;
        }
    }
}
