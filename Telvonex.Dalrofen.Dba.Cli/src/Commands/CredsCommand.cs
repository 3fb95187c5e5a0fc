/*
 * Manages a per-site database credential in a protected secret store through the set, status,
 * clear and rotate subcommands. ExecuteAsync loads configuration first, so the site can fall back
 * to the configured default, and then routes to a handler. SetCredential checks the login on every
 * database in startup order. It stores the credential on a match, when the user confirms an
 * override, or when the check cannot run. RotateCredential changes the password through a rotation
 * service and re-stores it if any database accepted the new value. Each store write goes through
 * GuardStoreWrite, which turns access and I/O failures into exit code 1 with guidance.
 */
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Infrastructure.Security;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli.Commands;

/// <summary>
/// `creds` — manage the encrypted local database credential.
///
///   dalrofen-dba creds set    --site &lt;id&gt; [--user &lt;name&gt;] [--password …] [--force]
///   dalrofen-dba creds status [--site &lt;id&gt;]
///   dalrofen-dba creds clear  --site &lt;id&gt;
///   dalrofen-dba creds rotate [--site &lt;id&gt;] [--db name|all] [--new-password P]
///
/// `set` stores the credential with DPAPI in LocalMachine scope.
/// </summary>
internal sealed class CredsCommand : ICommandHandler
{
    public async Task<int> ExecuteAsync(IServiceProvider services, string[] args)
    {
        // The subcommand is the first argument that does not start with '-', lowercased. With no
        // such argument it falls back to "status".
        var sub = args.FirstOrDefault(a => !a.StartsWith('-'))?.ToLowerInvariant() ?? "status";
        var store = services.GetRequiredService<IProtectedSecretStore>();
        var configManager = services.GetRequiredService<ConfigManager>();
        // LoadAsync runs before Config.DefaultSite is read. The site comes from --site or -s
        // first, then the configured default site, then the literal "default".
        await configManager.LoadAsync();
        var site = CommandHelpers.ParseFlag(args, "--site", "-s")
                   ?? configManager.Config.DefaultSite
                   ?? "default";

        switch (sub)
        {
            case "set":
            case "add":
                return await SetCredential(services, store, site, args);

            case "clear":
            case "remove":
            case "delete":
                // Clear goes through GuardStoreWrite because it writes the machine-wide store. A
                // false return means the site had no entry, which still exits with 0.
                return GuardStoreWrite(store, () =>
                {
                    if (store.Clear(site))
                        AnsiConsole.MarkupLine($"[green]✓[/] Cleared stored credential for site [cyan]{Markup.Escape(site)}[/].");
                    else
                        AnsiConsole.MarkupLine($"[yellow]No stored credential for site '{Markup.Escape(site)}'.[/]");
                    return 0;
                });

            case "status":
            case "show":
                ShowStatus(services, store, site);
                return 0;

            case "rotate":
                return await RotateCredential(services, store, site, args);

            // An unknown subcommand prints usage and returns 0, not an error code.
            default:
                AnsiConsole.MarkupLine("[bold]Usage:[/] dalrofen-dba creds <set|status|clear|rotate> [[--site <id>]] [[--db name|all]] [[--new-password P]] [[--force]]");
                AnsiConsole.MarkupLine("[grey]set proves the login on every database before storing (--force stores blind); set/clear write immediately (no --execute); rotate previews unless --execute.[/]");
                return 0;
        }
    }

    // ------------------------------------------------------------------
    // creds rotate
    // ------------------------------------------------------------------

    /// <summary>
    /// Rotates the account's password across the target databases, then
    /// re-stores it in the encrypted local store if at least one database
    /// took the new value.
    /// </summary>
    private static async Task<int> RotateCredential(
        IServiceProvider services, IProtectedSecretStore store, string site, string[] args)
    {
        // Even in a dry run, the old password, the new password and the environment are still
        // resolved below. The preview therefore fails early on the same inputs a real run would
        // reject.
        var dryRun = CommandHelpers.IsDryRun(args);

        var resolver = services.GetRequiredService<CredentialResolver>();
        // The current password is needed to log in and change the account. Without one, rotation
        // cannot start.
        var (user, oldPw) = await resolver.ResolveAsync(site);
        if (string.IsNullOrEmpty(oldPw))
        {
            AnsiConsole.MarkupLine("[red]No current password resolved — can't authenticate to rotate.[/] Set one first with [cyan]dalrofen-dba creds set[/].");
            return 1;
        }

        // The new password comes from --new-password or --new, or else from a prompt that asks
        // twice. A mismatch in the prompt returns "", which the empty check below turns into an
        // abort.
        var newPw = CommandHelpers.ParseFlag(args, "--new-password", "--new") ?? PromptNewPassword();
        if (string.IsNullOrEmpty(newPw))
        {
            AnsiConsole.MarkupLine("[red]New password is empty — aborting.[/]");
            return 1;
        }
        // Reusing the current password exits with 1, so it counts as a failure, not a successful
        // no-op.
        if (newPw == oldPw)
        {
            AnsiConsole.MarkupLine("[yellow]New password equals the current one — nothing to rotate.[/]");
            return 1;
        }

        // A null environment aborts with exit code 1 before the cluster is read.
        if (await CommandHelpers.ResolveEnvironmentAsync(services) is null) return 1;
        var cluster = CommandHelpers.ResolveCluster(services);

        var dbExpr = CommandHelpers.ParseFlag(args, "--db", "-d");
        // Without --db, or with "all" in any case, every database key in the cluster is targeted.
        // Otherwise the value is split on commas with entries trimmed and empties dropped, so
        // "sales, ,hr" becomes ["sales","hr"]. Names are not checked against the cluster here.
        var targets = string.IsNullOrWhiteSpace(dbExpr) || dbExpr.Equals("all", StringComparison.OrdinalIgnoreCase)
            ? cluster.Databases.Keys.ToArray()
            : dbExpr.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (dryRun)
        {
            AnsiConsole.Write(new Rule("[bold yellow]Rotate DB password — Dry Run[/]").RuleStyle("yellow"));
            CommandHelpers.ShowDryRunBanner($"creds rotate --site {site}");
            AnsiConsole.MarkupLine($"[bold yellow]Would, for user [cyan]{Markup.Escape(user)}[/] across {targets.Length} database(s):[/]");
            foreach (var d in targets)
                AnsiConsole.MarkupLine($"   [grey]{Markup.Escape(d)}: ASSIGN _User._Password = ENCODE(<new>) via _progres, then verify a reconnect[/]");
            AnsiConsole.MarkupLine("[grey]On success the local encrypted store is updated to the new password.[/]");
            ShowConsumerWarning();
            AnsiConsole.MarkupLine("[grey]Add --execute to apply.[/]");
            return 0;
        }

        AnsiConsole.Write(new Rule("[bold cyan]Rotate DB password[/]").RuleStyle("grey"));
        var rotation = services.GetRequiredService<PasswordRotationService>();

        // It starts as an empty list because it is only assigned inside the spinner callback.
        List<DbRotationResult> results = [];
        await AnsiConsole.Status().Spinner(Spinner.Known.Dots)
            .StartAsync("Rotating...", async _ =>
            {
                results = await rotation.RotateAsync(targets, user, oldPw, newPw);
            });

        var table = new Table().AddColumn("Database").AddColumn("Result");
        foreach (var r in results)
        {
            table.AddRow(
                Markup.Escape(r.DbName),
                r.Success
                    ? "[green]✓ rotated + verified[/]"
                    : $"[red]✗ {r.Step}[/] {Markup.Escape(r.Error ?? "")}");
        }
        AnsiConsole.Write(table);

        var okCount = results.Count(r => r.Success);
        var failCount = results.Count - okCount;

        // The store is updated when at least one database took the new password, even if others
        // failed. In that case the exit code below is still 1.
        if (okCount > 0)
        {
            if (store.IsSupported)
            {
                // The success line prints only when GuardStoreWrite returns 0, meaning Set did not
                // throw. A failed store write does not change the exit code, which depends only on
                // failCount.
                if (GuardStoreWrite(store, () => { store.Set(site, user, newPw); return 0; }) == 0)
                    AnsiConsole.MarkupLine($"[green]✓[/] Updated local encrypted store for site [cyan]{Markup.Escape(site)}[/].");
            }
            else
            {
                AnsiConsole.MarkupLine("[yellow]Local DPAPI store unavailable — set DALROFEN_DBA_DBPASSWORD to the new password.[/]");
            }
        }

        if (failCount > 0)
            AnsiConsole.MarkupLine($"[red]{failCount} database(s) did not rotate cleanly — the account password may now differ across databases. Resolve before relying on it.[/]");

        ShowConsumerWarning();
        // Exit code 0 only when every target rotated and verified. For example, 3 targets with 1
        // failure returns 1.
        return failCount == 0 ? 0 : 1;
    }

    private static string PromptNewPassword()
    {
        var first = AnsiConsole.Prompt(new TextPrompt<string>("New DB [green]password[/]:").Secret());
        var second = AnsiConsole.Prompt(new TextPrompt<string>("Confirm new [green]password[/]:").Secret());
        // Returning "" instead of either entry lets the caller's empty check abort the rotation.
        if (first != second)
        {
            AnsiConsole.MarkupLine("[red]Passwords do not match.[/]");
            return "";
        }
        return first;
    }

    /// <summary>
    /// Runs a store write, turning an access or I/O failure into a clear,
    /// actionable message instead of an unhandled stack trace. The store is
    /// machine-wide, so writing it may need an elevated shell.
    /// </summary>
    private static int GuardStoreWrite(IProtectedSecretStore store, Func<int> write)
    {
        // Only UnauthorizedAccessException and IOException are caught. Any other exception from
        // the write propagates to the caller.
        try { return write(); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Access denied points the user to an elevated shell. Any other I/O failure points to
            // the store path.
            var denied = ex is UnauthorizedAccessException;
            AnsiConsole.MarkupLine($"[red]✗ Cannot write the credential store at {Markup.Escape(store.StorePath)}[/]");
            AnsiConsole.MarkupLine(denied
                ? "[grey]Access denied — re-run this command from an elevated shell so the machine-wide store can be updated.[/]"
                : "[grey]The store location is unavailable — check the path exists and is not held open by another process.[/]");
            AnsiConsole.MarkupLine("[grey]For one session only, set [cyan]DALROFEN_DBA_DBPASSWORD[/] instead.[/]");
            AnsiConsole.MarkupLine($"[grey]({Markup.Escape(ex.Message)})[/]");
            return 1;
        }
    }

    /// <summary>
    /// After a password change the consumers that captured it keep the old
    /// one — say so.
    /// </summary>
    private static void ShowConsumerWarning()
    {
        AnsiConsole.MarkupLine("[yellow]Reminder — the same password is used elsewhere; update those too:[/]");
        AnsiConsole.MarkupLine("  [grey]• generated .pf files  → re-run [cyan]setup generate[/][/]");
        AnsiConsole.MarkupLine("  [grey]• ODBC System DSNs     → re-run [cyan]setup odbc create[/][/]");
        AnsiConsole.MarkupLine("  [grey]• Dalrofen gRPC service config and the Telvonex Sync Engine (manual)[/]");
    }

    private static async Task<int> SetCredential(
        IServiceProvider services, IProtectedSecretStore store, string site, string[] args)
    {
        // This check runs before any prompt, so the user is never asked for values that could not
        // be stored.
        if (!store.IsSupported)
        {
            AnsiConsole.MarkupLine("[red]Encrypted storage needs Windows (DPAPI).[/] [grey]Use the DALROFEN_DBA_DBPASSWORD env var instead.[/]");
            return 1;
        }

        // The user prompt offers "user" as its default. The password prompt allows an empty value,
        // which can then be verified or stored.
        var user = CommandHelpers.ParseFlag(args, "--user", "-u")
                   ?? AnsiConsole.Ask("DB [green]user[/]:", "user");
        var password = CommandHelpers.ParseFlag(args, "--password", "-p")
                       ?? AnsiConsole.Prompt(new TextPrompt<string>("DB [green]password[/]:").Secret().AllowEmpty());

        // Escape hatch: store blind, without contacting any database.
        if (args.Any(a => a == "--force"))
        {
            AnsiConsole.MarkupLine("[yellow]--force: storing without verifying the login.[/]");
            return GuardStoreWrite(store, () => WriteCredential(store, site, user, password));
        }

        // Verify before writing, so a wrong password is not stored.
        if (await CommandHelpers.ResolveEnvironmentAsync(services) is null)
        {
            // When the environment cannot be resolved, the credential is stored without asking.
            // This holds even in an interactive shell.
            AnsiConsole.MarkupLine("[yellow]⚠ Could not resolve the environment — storing without verification.[/]");
            return GuardStoreWrite(store, () => WriteCredential(store, site, user, password));
        }

        var cluster = CommandHelpers.ResolveCluster(services);
        var verifier = services.GetRequiredService<UserAdminService>();
        List<CredentialCheckResult> checks = [];
        await AnsiConsole.Status().Spinner(Spinner.Known.Dots)
            .StartAsync("Verifying credential against the databases…", async _ =>
            {
                // Every database in startup order, not just the main one.
                var names = cluster.StartupOrder().Select(d => d.Name);
                // The spinner callback assigns checks, one result per database name passed in.
                checks = await verifier.VerifyLoginsAsync(names, user, password);
            });

        // Unknown counts every check that did not authenticate, both rejected logins and
        // unreachable ones. DecideOutcome picks the branch from the full list.
        var verified = checks.Count(r => r.Authenticated);
        var unknown = checks.Count - verified; // no answer / ambiguous
        var outcome = UserAdminService.DecideOutcome(checks);

        switch (outcome)
        {
            case CredentialVerifyDecision.Match:
                AnsiConsole.MarkupLine($"[green]✓[/] Verified login on all {checks.Count} database(s) — storing.");
                // Only a Match outcome stores without any warning.
                return GuardStoreWrite(store, () => WriteCredential(store, site, user, password));

            case CredentialVerifyDecision.BadCredential:
                // The list shows only databases whose broker answered but did not authenticate.
                // Each reason is either a rejected user/password or the reported error.
                foreach (var r in checks.Where(r => r.BrokerUp && !r.Authenticated))
                    AnsiConsole.MarkupLine($"  [red]✗ {Markup.Escape(r.DatabaseName)}: {Markup.Escape(r.RejectedAsBadCredential ? "user/password rejected" : r.Error ?? "login failed")}[/]");
                AnsiConsole.MarkupLine("[red]The credential does not log in.[/]");
                // A non-interactive console skips the prompt and refuses to store, exiting with 1.
                // The interactive prompt defaults to no.
                if (AnsiConsole.Profile.Capabilities.Interactive
                    && AnsiConsole.Confirm("Save it anyway?", defaultValue: false))
                {
                    return GuardStoreWrite(store, () => WriteCredential(store, site, user, password));
                }
                AnsiConsole.MarkupLine("[red]Not saved.[/] [grey]Re-run with the correct password, or --force to store blind.[/]");
                return 1;

            // This branch covers every outcome other than Match and BadCredential.
            default: // Unverifiable
                foreach (var r in checks.Where(r => !r.Authenticated))
                    AnsiConsole.MarkupLine($"  [grey]{Markup.Escape(r.DatabaseName)}: {Markup.Escape(r.Error ?? "unreachable")}[/]");
                // When nothing authenticated, the message reports that no broker answered.
                // Otherwise it reports a partial result, for example logged in on 3 of 5 with 2
                // unchecked.
                AnsiConsole.MarkupLine(unknown == checks.Count
                    ? $"[yellow]⚠ Could not verify — no broker answered ({unknown} database(s) unreachable).[/]"
                    : $"[yellow]⚠ Only partly verified — logged in on {verified} of {checks.Count} database(s); {unknown} could not be checked.[/]");
                // Unlike the bad-credential branch, an unverifiable credential is stored when
                // non-interactive, and the interactive prompt defaults to yes.
                if (!AnsiConsole.Profile.Capabilities.Interactive)
                {
                    AnsiConsole.MarkupLine("[grey]Storing unverified (non-interactive; old behaviour).[/]");
                    return GuardStoreWrite(store, () => WriteCredential(store, site, user, password));
                }
                var save = AnsiConsole.Confirm("Save anyway?", defaultValue: true);
                return save
                    ? GuardStoreWrite(store, () => WriteCredential(store, site, user, password))
                    : 1;
        }
    }

    private static int WriteCredential(IProtectedSecretStore store, string site, string user, string password)
    {
        // If Set throws, the confirmation lines are skipped and GuardStoreWrite reports the
        // failure instead.
        store.Set(site, user, password);
        AnsiConsole.MarkupLine($"[green]✓[/] Stored encrypted credential for site [cyan]{Markup.Escape(site)}[/] (user [cyan]{Markup.Escape(user)}[/]).");
        AnsiConsole.MarkupLine($"[grey]→ {Markup.Escape(store.StorePath)}  (DPAPI, LocalMachine scope)[/]");
        return 0;
    }

    private static void ShowStatus(IServiceProvider services, IProtectedSecretStore store, string site)
    {
        AnsiConsole.Write(new Rule("[bold cyan]Credentials[/]").RuleStyle("grey"));

        var table = new Table()
            .AddColumn("Setting").AddColumn("Value");
        table.AddRow("Encryption", store.IsSupported ? "[green]DPAPI (Windows, LocalMachine)[/]" : "[yellow]unavailable — non-Windows[/]");
        table.AddRow("Store path", Markup.Escape(store.StorePath));
        // Every site the store holds is listed, joined by commas, or "none" when the store holds
        // none.
        table.AddRow("Sites stored", store.Sites.Count > 0
            ? Markup.Escape(string.Join(", ", store.Sites))
            : "[grey]none[/]");

        // The source is picked in order: a non-empty environment variable first, then a stored
        // password for this site, then the remaining fallback text. This row is worked out here,
        // separately from the resolver call below.
        var hasEnv = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DALROFEN_DBA_DBPASSWORD"));
        var source = hasEnv ? "DALROFEN_DBA_DBPASSWORD (env var)"
                   : store.GetPassword(site) != null ? "encrypted local store (DPAPI)"
                   : "appsettings / profile (plaintext) or fallback";
        table.AddRow($"Resolves for '{Markup.Escape(site)}'", source);
        AnsiConsole.Write(table);

        var resolver = services.GetRequiredService<CredentialResolver>();
        // The effective user and password come from the resolver. The password is only reported as
        // set or empty and is never printed.
        var (user, pass) = resolver.Resolve(site);
        AnsiConsole.MarkupLine($"[grey]Effective user: [cyan]{Markup.Escape(user)}[/]; password: {(string.IsNullOrEmpty(pass) ? "[red](empty)[/]" : "[green](set)[/]")}[/]");
    }
}
