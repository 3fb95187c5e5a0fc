using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli.Commands;

/// <summary>
/// Shared helpers for the CLI commands: flag parsing, dry-run and quiet detection, elevation,
/// confirmation prompts and credential lookup. State is static and process-wide, so OriginalArgs
/// and PromptsSuppressed must be set before any command reads them.
/// </summary>
internal static class CommandHelpers
{
    /// <summary>
    /// The argument list this process was started with. It is used for the elevation relaunch,
    /// which re-invokes the same command from an administrator process.
    /// </summary>
    public static string[] OriginalArgs { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Dry run is the default: only an explicit --execute, -x or --apply turns it off. The match is
    /// exact, so "--execute=true" still counts as a dry run.
    /// </summary>
    public static bool IsDryRun(string[] args) =>
        !args.Any(a => a == "--execute" || a == "-x" || a == "--apply");

    /// <summary>Quiet mode: print just the essential outcome, suppress the framing.</summary>
    public static bool IsQuiet(string[] args) =>
        args.Any(a => a == "--quiet" || a == "-q" || a == "--silent");

    /// <summary>
    /// When set, interactive prompts are not shown, even on an interactive console.
    /// </summary>
    public static bool PromptsSuppressed { get; set; }

    /// <summary>
    /// Whether this process is running with Administrator rights. Used by commands that
    /// change machine-wide state, so a failure explains itself instead of leaking a raw
    /// unauthorized exception.
    /// </summary>
    public static bool IsElevated()
    {
        // Off Windows this always reports not elevated, so EnsureElevated never returns null there
        // and every caller gets exit code 1.
        if (!OperatingSystem.IsWindows()) return false;
        // Any failure reading the identity is treated as not elevated, so the caller takes the
        // refuse-or-relaunch path instead of throwing.
        try
        {
            using System.Security.Principal.WindowsIdentity id = System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    /// <summary>
    /// Uses the saved OriginalArgs for the relaunch.
    /// </summary>
    public static int? EnsureElevated(string action) => EnsureElevated(action, null);

    /// <summary>
    /// Makes sure the action runs with Administrator rights.
    /// Returns <c>null</c> when already elevated, so the caller proceeds normally. Otherwise it
    /// either refuses with an actionable message or relaunches the same command through a UAC
    /// prompt and waits for it. In both cases it returns an exit code, and the caller must not
    /// continue itself.
    /// </summary>
    public static int? EnsureElevated(string action, string[]? relaunchArgs = null)
    {
        if (IsElevated()) return null;

        // Explicit relaunch arguments win; otherwise the process's own arguments are replayed, so
        // OriginalArgs must be set at startup or the child runs with no command.
        string[] from = relaunchArgs ?? OriginalArgs;

        // Only spaces trigger quoting, and embedded quotes are not escaped. For example "C:\My
        // Backups" becomes "\"C:\My Backups\"", but an argument containing a quote or a tab passes
        // through as is.
        static string Quote(string a) => a.Contains(' ') ? "\"" + a + "\"" : a;

        // --no-elevate refuses outright instead of showing a UAC prompt, so unattended callers
        // never wait on a consent dialog nobody sees.
        bool noElevateRequested = from.Concat(OriginalArgs).Any(a => a == "--no-elevate");

        // The flag is looked for in both lists, so a caller passing its own relaunchArgs cannot
        // hide an --no-elevate given on the real command line.
        if (noElevateRequested)
        {
            AnsiConsole.MarkupLine($"[red]'{action}' requires Administrator privileges.[/]");
            AnsiConsole.MarkupLine("[grey]Re-run from an elevated terminal (omit --no-elevate to auto-elevate).[/]");
            return 1;
        }

        // ProcessPath is the running executable. Under "dotnet app.dll" this is the dotnet host,
        // and the relaunch would then not include the dll path.
        string? path = Environment.ProcessPath;

        // Without a process path (or off Windows) there is nothing to relaunch elevated.
        if (string.IsNullOrEmpty(path) || !OperatingSystem.IsWindows())
        {
            AnsiConsole.MarkupLine($"[red]'{action}' requires Administrator; auto-elevation unavailable here.[/]");
            return 1;
        }

        // Say what is about to happen before the UAC prompt appears.
        AnsiConsole.MarkupLine($"[yellow]'{action}' needs Administrator — requesting elevation (approve the UAC prompt)…[/]");

        // UseShellExecute is required for the "runas" verb; it also means output cannot be
        // redirected, so the child writes to its own console window.
        try
        {
            // Relaunch the same command line (minus --no-elevate) elevated, wait for it and
            // report its exit code.
            System.Diagnostics.ProcessStartInfo start = new()
            {
                FileName = path,
                Arguments = string.Join(' ', from.Where(a => a != "--no-elevate").Select(Quote)),
                UseShellExecute = true,
                Verb = "runas",
            };

            using System.Diagnostics.Process? child = System.Diagnostics.Process.Start(start);

            // Process.Start can return null with shell execute when no new process is created.
            if (child is null)
            {
                AnsiConsole.MarkupLine("[red]Failed to start elevated process.[/]");
                return 1;
            }

            // Blocks until the elevated child exits, so the child's exit code becomes this
            // command's result and the caller must stop.
            child.WaitForExit();
            AnsiConsole.MarkupLine($"[grey]Elevated run finished (exit {child.ExitCode}).[/]");
            return child.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Native error 1223 == ERROR_CANCELLED: the UAC prompt was declined.
            AnsiConsole.MarkupLine("[red]Elevation was declined at the UAC prompt.[/]");
            return 1;
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]Auto-elevation failed: {ex.Message.EscapeMarkup()}[/]");
            return 1;
        }
    }

    /// <summary>
    /// Returns the value after longName or shortName, or the text after "name=". A value starting
    /// with '-' is not taken, so "--from -5" yields null; negative numbers cannot be passed this
    /// way. The first match wins, and a bare flag at the end also yields null.
    /// </summary>
    public static string? ParseFlag(string[] args, string longName, string? shortName = null)
    {
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == longName || (shortName != null && args[i] == shortName))
            {
                return i + 1 < args.Length && !args[i + 1].StartsWith('-') ? args[i + 1] : null;
            }
            // The prefix test also matches longer names: with longName "--out", "--output=x" would
            // return "put=x". Flag names must not be prefixes of one another.
            if (args[i].StartsWith(longName + "="))
                return args[i].Substring(longName.Length + 1);
            if (shortName != null && args[i].StartsWith(shortName + "="))
                return args[i].Substring(shortName.Length + 1);
        }
        return null;
    }

    // String-argv wrappers over the Core ArgumentList parser.
    public static string[] StripFlag(string[] args, string longName, string? shortName = null) => Telvonex.Dalrofen.Dba.Core.ArgumentList.StripFlag(args, longName, shortName);
    public static string? FirstPositional(string[] args, params string[] valueFlags) => Telvonex.Dalrofen.Dba.Core.ArgumentList.FirstPositional(args, valueFlags);

    public static void ShowDryRunBanner(string command)
    {
        AnsiConsole.WriteLine();
        AnsiConsole.Write(new Panel(
            $"[yellow bold]DRY RUN[/] [grey](default)[/] — [grey]no changes will be made[/]\n" +
            $"Command: [cyan]{command}[/]\n" +
            $"[grey]Add[/] [cyan bold]--execute[/] [grey]to apply changes[/]")
        {
            Border = BoxBorder.Double,
            BorderStyle = new Style(Color.Yellow),
            Padding = new Padding(2, 1)
        });
        AnsiConsole.WriteLine();
    }

    /// <summary>
    /// Binary units (1024). For example 1536 gives "1.5 KB" and 3221225472 gives "3.00 GB".
    /// Negative values fall into the first arm and print as bytes.
    /// </summary>
    public static string FormatBytes(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1048576 => $"{bytes / 1024.0:F1} KB",
        < 1073741824 => $"{bytes / 1048576.0:F1} MB",
        _ => $"{bytes / 1073741824.0:F2} GB"
    };

    /// <summary>
    /// Prints the resolver's notices (active profile, ignored stale settings, saved overlay) and
    /// returns the environment. Null means discovery is incomplete and the caller should stop; the
    /// error is already printed. With <paramref name="json"/> the notices go to stderr, so stdout
    /// carries only the command's JSON.
    /// </summary>
    public static async Task<DalrofenEnvironment?> ResolveEnvironmentAsync(IServiceProvider services, bool json = false)
    {
        EnvironmentResolver resolver = services.GetRequiredService<EnvironmentResolver>();
        EnvironmentResolution resolution = await resolver.ResolveAsync();
        IAnsiConsole console = json ? AnsiConsole.Create(new AnsiConsoleSettings { Out = new AnsiConsoleOutput(Console.Error) }) : AnsiConsole.Console;

        if (resolution.ActiveProfile is { } profile)
        {
            string host = string.IsNullOrWhiteSpace(profile.Host) ? "inherit" : profile.Host;
            console.MarkupLine($"[grey]Active profile: [cyan]{profile.Name.EscapeMarkup()}[/] (users {profile.UserCount}, host {host.EscapeMarkup()})[/]");
        }

        foreach (string stale in resolution.IgnoredConfiguredSettings ?? Array.Empty<string>())
            console.MarkupLine($"[yellow]⚠[/] [grey]{stale.EscapeMarkup()} is not on this machine — using the discovered path.[/]");

        if (resolution.SavedOverlayPath is { } savedPath)
            console.MarkupLine($"[grey]Discovered environment saved to {savedPath.EscapeMarkup()}.[/]");

        if (resolution.Environment is null)
            console.MarkupLine("[red]Environment not fully discovered. Run 'dalrofen-dba discover' first.[/]");

        return resolution.Environment;
    }

    /// <summary>
    /// Resolves the shared DatabaseCluster from the service provider.
    /// </summary>
    public static DatabaseCluster ResolveCluster(IServiceProvider services) =>
        services.GetRequiredService<DatabaseCluster>();

    // ---------------------------------------------------------------------
    // Consequence-first action convention
    //
    // Risky actions describe themselves as data (ActionBriefings in Core) and render through
    // this one shared path.
    // ---------------------------------------------------------------------

    /// <summary>Render an action's briefing in plain English, with the cost line and any warning.</summary>
    public static void RenderBriefing(Telvonex.Dalrofen.Dba.Core.Menu.ActionBriefing brief)
    {
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine($"[bold]{brief.Title.EscapeMarkup()}[/]");
        AnsiConsole.MarkupLine($"[grey]{brief.WhatItDoes.EscapeMarkup()}[/]");

        // The reassurance line is shown only when there is no warning, so a warning on a
        // non-disruptive action is never paired with a "safe" claim.
        if (brief.Impact == Telvonex.Dalrofen.Dba.Core.Menu.ActionImpact.SafeWhileWorking && brief.Warning is null)
            AnsiConsole.MarkupLine("[green]Safe to run while people are working — nobody needs to log out.[/]");

        if (brief.Cost is not null)
            AnsiConsole.MarkupLine($"[grey]{brief.Cost.EscapeMarkup()}[/]");

        if (brief.Warning is not null)
            AnsiConsole.MarkupLine($"[yellow]⚠ {brief.Warning.EscapeMarkup()}[/]");

        AnsiConsole.WriteLine();
    }

    public enum ActionChoice { Execute, Preview, Cancel }

    /// <summary>
    /// Confirm-by-consequence: render the briefing, then ask a question whose YES names the
    /// consequence rather than "Execute for real?". Returns whether to proceed for real, show a
    /// dry-run preview, or cancel.
    /// </summary>
    public static ActionChoice ConfirmAction(string actionId, string commandLine)
    {
        // Unknown action ids get a null briefing, not an exception.
        Telvonex.Dalrofen.Dba.Core.Menu.ActionBriefing? brief = Telvonex.Dalrofen.Dba.Core.Menu.ActionBriefings.For(actionId);

        // No curated briefing for this action id: degrade to the plain execute prompt.
        if (brief is null)
        {
            // In the fallback a "No" means preview, not cancel, so this path never returns Cancel.
            return ConfirmExecute(commandLine) ? ActionChoice.Execute : ActionChoice.Preview;
        }

        RenderBriefing(brief);

        string yes = brief.Impact switch
        {
            Telvonex.Dalrofen.Dba.Core.Menu.ActionImpact.Disruptive => "Yes, go ahead (people will be disconnected)",
            Telvonex.Dalrofen.Dba.Core.Menu.ActionImpact.Destructive => "Yes, go ahead (this cannot be undone)",
            _ => "Yes, go ahead",
        };

        const string cancel = "Cancel — do nothing";
        const string preview = "Show me what it would do first";

        // The first choice is the one highlighted by default. When DefaultYes is false, Cancel
        // comes first, so pressing Enter without reading does nothing.
        var choices = brief.DefaultYes ? new[] { yes, preview, cancel } : new[] { cancel, preview, yes };

        string picked = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title("What would you like to do?")
                .AddChoices(choices));

        // Comparison is by the displayed text, so the yes, cancel and preview labels must stay
        // distinct.
        if (picked == cancel) return ActionChoice.Cancel;
        if (picked == preview) return ActionChoice.Preview;

        return ActionChoice.Execute;
    }

    public static bool ConfirmExecute(string what) =>
        AnsiConsole.Confirm($"[red]Execute[/] [cyan]{Markup.Escape(what)}[/] for real? [grey](No = dry-run preview)[/]", defaultValue: false);

    /// <summary>
    /// Credentials for the database login. If none is stored and we are interactive, we ask —
    /// but the answer is used only for this run and is never saved to a file.
    /// </summary>
    /// <param name="offerToConfigure">Whether a missing login may be asked for on an interactive console.</param>
    /// <param name="requireCredentials">Stated by callers that cannot go on without a login; a login is always required here.</param>
    public static async Task<(string User, string Password)?> RequireCredentialsAsync(
        IServiceProvider services, string? siteId = null, string command = "this command", bool offerToConfigure = true, bool requireCredentials = true)
    {
        CredentialResolver resolver = services.GetRequiredService<CredentialResolver>();
        // Null means no specific site.
        var (user, password) = await resolver.ResolveAsync(siteId);

        // Only the password decides whether stored credentials are usable; a stored user with a
        // blank password still leads to the prompt.
        if (!string.IsNullOrWhiteSpace(password))
        {
            return (user, password);
        }

        // Scripted runs, or callers passing offerToConfigure false, go straight to the missing-password
        // message and get null.
        if (offerToConfigure && CanPrompt())
        {
            AnsiConsole.MarkupLine($"[yellow]No database login is stored on this server, and {command.EscapeMarkup()} needs one.[/]");
            AnsiConsole.MarkupLine("[grey]Enter the Telvonex database login. It is used for this run only and is not saved.[/]");

            // The resolved user is offered as the default so Enter keeps it.
            string? enteredUser = AnsiConsole.Prompt(new TextPrompt<string>("Database user:").DefaultValue(user));
            string? enteredPassword = AnsiConsole.Prompt(new TextPrompt<string>("Password:").Secret().AllowEmpty());

            // An empty or whitespace password cancels, because AllowEmpty lets the prompt return
            // "".
            if (!string.IsNullOrWhiteSpace(enteredPassword))
            {
                // Kept in memory for the rest of this process only, so one login covers
                // several steps of the same run.
                services.GetRequiredService<RunCredentials>().Set(enteredUser.Trim(), enteredPassword);
                return (enteredUser.Trim(), enteredPassword);
            }

            AnsiConsole.MarkupLine("[red]✗ No password entered — nothing was done.[/]");
            return null;
        }

        AnsiConsole.MarkupLine($"[red]✗ {CredentialResolver.MissingPasswordMessage(command).EscapeMarkup()}[/]");
        return null;
    }

    /// <summary>Prompting needs an interactive console and no suppression; scripted runs never block on input.</summary>
    internal static bool CanPrompt() =>
        !PromptsSuppressed && !Console.IsInputRedirected && AnsiConsole.Profile.Capabilities.Interactive;

    /// <summary>
    /// Saves the profile store, reporting an access-denied failure plainly instead of with a raw stack trace.
    /// </summary>
    public static async Task<bool> TrySaveProfilesAsync(ProfileStore store)
    {
        // Only access-denied is handled here; any other save failure propagates to the caller.
        try
        {
            await store.SaveAsync();
            return true;
        }
        catch (UnauthorizedAccessException ex)
        {
            AnsiConsole.MarkupLine($"[red]✗ Cannot write profiles at {store.StorePath.EscapeMarkup()}[/]");
            AnsiConsole.MarkupLine("[grey]Access denied — re-run this command from an elevated shell.[/]");
            AnsiConsole.MarkupLine($"[grey]({Markup.Escape(ex.Message)})[/]");
            return false;
        }
    }
}
