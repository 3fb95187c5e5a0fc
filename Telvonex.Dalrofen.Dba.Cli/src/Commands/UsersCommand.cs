/*
 * Dispatches the users subcommand to handlers that list, create, remove, or grant and revoke SQL
 * DBA for OpenEdge _User accounts across a site's databases. Every handler calls PrepareAsync to
 * load configuration, demand admin credentials and resolve the target databases. The add,
 * grant/revoke and remove handlers first require --user, and grant/revoke keeps only the targets
 * from PrepareAsync. Account changes go through UserAdminService, and SQL privilege changes go
 * through SqlPrivilegeService inside GrantOnAsync; each handler renders per-database results as a
 * Spectre table. When CommandHelpers.IsDryRun reports true, add, grant/revoke and remove print a
 * plan and return 0 before any service call that changes accounts, and otherwise exit 0 only when
 * no database failed.
 */
using System.Text.Json;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Infrastructure.Odbc;
using Telvonex.Dalrofen.Dba.Infrastructure.Security;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli.Commands;

/// <summary>
/// Manages OpenEdge <b>database users</b> (the <c>_User</c> table) across a site.
///
/// * No command or <c>list</c> — accounts in every targeted database.
/// * <c>add</c>       — create an account and verify a 4GL login as it;
///                      <c>--sql-dba</c> also grants it SQL DBA.
/// * <c>grant-dba</c> / <c>revoke-dba</c> — give or take SQL DBA over each
///                      database's SQL DSN, as <c>--dba-user</c> (default sysprogress).
/// * <c>remove</c>    — delete an account.
///
/// An ODBC login works only as <c>sysprogress</c> or as an account explicitly
/// granted DBA.
/// </summary>
internal sealed class UsersCommand : ICommandHandler
{
    public async Task<int> ExecuteAsync(IServiceProvider services, string[] args)
    {
        // The subcommand is the first argument not starting with '-', lower-cased, or list when
        // there is none; a flag value placed ahead of it is taken as the subcommand, so
        // ["--db","sales","add"] picks "sales" and ends in Usage.
        var sub = args.FirstOrDefault(a => !a.StartsWith('-'))?.ToLowerInvariant() ?? "list";
        // Each subcommand has aliases; grant and revoke share GrantAsync and are told apart only
        // by the bool argument.
        return sub switch
        {
            "list" or "ls" => await ListAsync(services, args),
            "add" or "create" => await AddAsync(services, args),
            "grant-dba" or "grant" => await GrantAsync(services, args, true),
            "revoke" or "revoke-dba" => await GrantAsync(services, args, false),
            "rm" or "remove" or "delete" => await RemoveAsync(services, args),
            _ => Usage(),
        };
    }

    private static int Usage()
    {
        // Doubled brackets escape Spectre markup, so the optional flags print inside literal
        // square brackets.
        AnsiConsole.MarkupLine("[bold]Usage:[/] dalrofen-dba users <list|add|grant-dba|revoke-dba|remove> "
                             + "[[--user U]] [[--password P]] [[--name N]] [[--db name|all]] "
                             + "[[--sql-dba]] [[--dba-user U]] [[--dba-password P]] [[--execute]]");
        AnsiConsole.MarkupLine("[grey]An ODBC client (gRPC bridge, Sync Engine, DSNs) needs a SQL DBA: "
                             + "[cyan]sysprogress[/] is one by name, any other account needs [cyan]--sql-dba[/] / "
                             + "[cyan]grant-dba[/]. Ungranted accounts ('[cyan]user[/]' included) hang the "
                             + "SQL server at login on 10.2B.[/]");
        // Usage returns 1 when reached for an unknown subcommand, and callers that reach it for a
        // missing --user return its 1 as well.
        return 1;
    }

    /// <summary>
    /// The administered database set — the resolved cluster's databases, or
    /// those named by <c>--db</c>: users live per database, so one database is
    /// one login domain.
    /// </summary>
    private static async Task<(string[] Targets, string User, string Password)?> PrepareAsync(
        IServiceProvider services, string[] args)
    {
        // Configuration must be loaded before Config.DefaultSite is read; the site comes from
        // --site/-s, then the configured default, then the literal "default".
        var configManager = services.GetRequiredService<ConfigManager>();
        await configManager.LoadAsync();
        var siteId = CommandHelpers.ParseFlag(args, "--site", "-s") ?? configManager.Config.DefaultSite ?? "default";

        var cred = await CommandHelpers.RequireCredentialsAsync(services, siteId, "user administration", true);
        // A null credential, or an unresolved environment two lines down, makes this return null,
        // which every caller turns into exit code 1 before any service call.
        if (cred is null) return null;
        var (user, password) = cred.Value;

        if (await CommandHelpers.ResolveEnvironmentAsync(services) is null) return null;
        var cluster = CommandHelpers.ResolveCluster(services);
        var db = CommandHelpers.ParseFlag(args, "--db", "-d");
        // An absent, blank or "all" --db selects every database key of the resolved cluster;
        // otherwise the value is a comma list, trimmed with empty items dropped, so "a, b,,c"
        // gives [a, b, c], and the names are not checked against the cluster here.
        var targets = string.IsNullOrWhiteSpace(db) || db.Equals("all", StringComparison.OrdinalIgnoreCase)
            ? cluster.Databases.Keys.ToArray()
            : db.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return (targets, user, password);
    }

    private static async Task<int> ListAsync(IServiceProvider services, string[] args)
    {
        var prep = await PrepareAsync(services, args);
        if (prep is null) return 1;
        var (targets, user, password) = prep.Value;

        AnsiConsole.Write(new Rule("[bold cyan]Database accounts[/]").RuleStyle("grey"));

        // UserAdminService.ListAsync receives all targets in one call under the spinner, and its
        // per-database results are rendered afterwards.
        var svc = services.GetRequiredService<UserAdminService>();
        var results = await AnsiConsole.Status().Spinner(Spinner.Known.Dots)
            .StartAsync("Reading _User…", _ => svc.ListAsync(targets, user, password));

        var table = new Table()
            .AddColumn("Database").AddColumn("Account").AddColumn("Name").AddColumn("SQL/ODBC");
        // Counts databases whose read returned an error; a single such database makes the command
        // exit 1 even though the other rows still print.
        var failed = 0;
        foreach (var result in results)
        {
            if (result.Error is not null)
            {
                failed++;
                table.AddRow(result.DbName.EscapeMarkup(),
                    $"[red]✗ {Markup.Escape(result.Error)}[/]", "", "");
                continue;
            }

            // A database that read cleanly but has no _User rows gets one note row and is not
            // counted as a failure.
            if (result.Users.Count == 0)
            {
                table.AddRow(result.DbName.EscapeMarkup(),
                    "[yellow](no _User records — security off)[/]", "", "");
                continue;
            }

            foreach (var account in result.Users)
            {
                table.AddRow(
                    result.DbName.EscapeMarkup(),
                    account.UserId.EscapeMarkup() + (account.Disabled ? " [red](disabled)[/]" : ""),
                    account.Name.EscapeMarkup(),
                    SqlNote(account.UserId));
            }
        }
        AnsiConsole.Write(table);
        AnsiConsole.MarkupLine(
            "[grey]SQL/ODBC column: sysprogress is a SQL DBA by name. Any other account completes an "
            + "ODBC login only after GRANT DBA (users grant-dba / users add --sql-dba); ungranted, it "
            + "hangs and wedges the SQL server it lands on (observed for 'user' and for a fresh account)."
            + " Grants are not listed here — verify with `users grant-dba` or an ODBC login.[/]");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Lower-casing makes the match case-insensitive, so "SysProgress" also reads as DBA by name;
    /// every other id gets the conditional note because grants are never queried.
    /// </summary>
    private static string SqlNote(string userId) =>
        userId.ToLowerInvariant() == "sysprogress" ? "[green]DBA by name[/]" : "[yellow]only if granted DBA[/]";

    private static async Task<int> AddAsync(IServiceProvider services, string[] args)
    {
        var newUser = CommandHelpers.ParseFlag(args, "--user", "-u");
        // --user and its length are checked before PrepareAsync, so bad input exits without asking
        // for admin credentials.
        if (string.IsNullOrWhiteSpace(newUser))
        {
            AnsiConsole.MarkupLine("[red]--user is required.[/]");
            return Usage();
        }
        // A 13-character id returns 1 here, before any database is contacted.
        if (newUser.Length > 12)
        {
            AnsiConsole.MarkupLine("[red]_Userid is at most 12 characters.[/]");
            return 1;
        }

        var prep = await PrepareAsync(services, args);
        if (prep is null) return 1;
        var (targets, adminUser, adminPassword) = prep.Value;

        var fullName = CommandHelpers.ParseFlag(args, "--name", "-n");
        // --sql-dba is a bare switch, matched case-insensitively anywhere in args.
        var sqlDba = args.Any(a => a.Equals("--sql-dba", StringComparison.OrdinalIgnoreCase));

        // The dry run returns before the password is read, so a preview never prompts for the new
        // account's password.
        if (CommandHelpers.IsDryRun(args))
        {
            AnsiConsole.Write(new Rule("[bold yellow]Add database account — Dry Run[/]").RuleStyle("yellow"));
            CommandHelpers.ShowDryRunBanner($"users add --user {newUser}");
            AnsiConsole.MarkupLine($"[bold yellow]Would, authenticating as [cyan]{adminUser.EscapeMarkup()}[/], " +
                                   $"on {targets.Length} database(s):[/]");
            foreach (var target in targets)
                AnsiConsole.MarkupLine($"   [grey]{target.EscapeMarkup()}: CREATE _User \"{newUser.EscapeMarkup()}\" "
                                       + "(password = ENCODE(<given>)) via _progres, then verify a 4GL login as it[/]");
            AnsiConsole.MarkupLine($"   [grey]SQL/ODBC: {Markup.Remove(SqlNote(newUser))}{(sqlDba ? " — then GRANT DBA over the {db}SQL DSN as an existing DBA and verify an ODBC login" : "")}[/]");
            AnsiConsole.MarkupLine("[grey]Add --execute to apply. The password is prompted (masked) unless --password is given.[/]");
            return 0;
        }

        // --password/-p wins; otherwise PromptPassword asks twice and yields "" on a mismatch,
        // which the empty check below rejects.
        var newPassword = CommandHelpers.ParseFlag(args, "--password", "-p") ?? PromptPassword(newUser);
        if (string.IsNullOrEmpty(newPassword))
        {
            AnsiConsole.MarkupLine("[red]Password is empty — aborting.[/]");
            return 1;
        }
        // The 16-character cap is checked once the password is known and before any database is
        // touched.
        if (newPassword.Length > 16)
        {
            AnsiConsole.MarkupLine("[red]_Password is at most 16 characters.[/]");
            return 1;
        }

        AnsiConsole.Write(new Rule("[bold cyan]Add database account[/]").RuleStyle("grey"));

        var svc = services.GetRequiredService<UserAdminService>();
        var results = await AnsiConsole.Status().Spinner(Spinner.Known.Dots)
            .StartAsync("Creating…", _ => svc.AddAsync(targets, adminUser, adminPassword, newUser, newPassword, fullName));

        var table = new Table().AddColumn("Database").AddColumn("Result");
        foreach (var result in results)
        {
            // Applied splits on Verified, and a creation whose 4GL login was not verified still
            // shows its error text; AlreadyPresent is reported as a skip.
            table.AddRow(result.DbName.EscapeMarkup(), result.Outcome switch
            {
                UserChangeOutcome.Applied => result.Verified
                    ? "[green]✓ created + 4GL login verified[/]"
                    : $"[yellow]⚠ created, not verified[/] {Markup.Escape(result.Error ?? "")}",
                UserChangeOutcome.AlreadyPresent => "[grey]already present — skipped (use creds rotate to change its password)[/]",
                _ => $"[red]✗ failed[/] {Markup.Escape(result.Error ?? "")}",
            });
        }
        AnsiConsole.Write(table);

        // Unverified creations count as failures too: with results Applied+verified,
        // Applied+unverified and Failed, failed is 2 and the exit code is 1, while AlreadyPresent
        // never counts.
        var failed = results.Count(r => r.Outcome == UserChangeOutcome.Failed
                                        || (r.Outcome == UserChangeOutcome.Applied && !r.Verified));

        // sysprogress is excluded from granting because it is DBA by name; for it neither the
        // grant nor the warning below runs.
        if (sqlDba && !newUser.Equals("sysprogress", StringComparison.OrdinalIgnoreCase))
            // Over the SQL path: grants DBA on every database the account
            // exists in, so it can be used as an ODBC login.
            {
                // The grant targets every database whose result is not Failed, AlreadyPresent
                // included, and passes the new password so GrantOnAsync can verify an ODBC login;
                // a failed grant phase adds exactly one to failed, however many databases it
                // covered.
                if (!await GrantOnAsync(services, results.Where(r => r.Outcome != UserChangeOutcome.Failed).Select(r => r.DbName).ToArray(),
                        newUser, newPassword, args, grant: true))
                    failed++;
            }
        else if (!newUser.Equals("sysprogress", StringComparison.OrdinalIgnoreCase))
            AnsiConsole.MarkupLine($"[yellow]4GL-only as it stands: over ODBC this account will hang the SQL server it lands on. Before any ODBC client (gRPC bridge, Sync Engine, a DSN) uses it, run [cyan]dalrofen-dba users grant-dba --user {newUser.EscapeMarkup()}[/] (or re-run add with --sql-dba).[/]");

        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Grants (or revokes) DBA — i.e. SQL-dba — over each database's SQL DSN,
    /// then, when granting and a password is known, verifies an ODBC login as
    /// the account. The dba credentials are asked for (masked) unless given —
    /// an existing SQL DBA, not the account being granted.
    /// </summary>
    private static async Task<bool> GrantOnAsync(IServiceProvider services, string[] targets,
        string account, string accountPassword, string[] args, bool grant)
    {
        // --dba-user/--dba defaults to sysprogress; its password comes from
        // --dba-password/--dba-pw or a single masked prompt made before the loop and reused for
        // every database.
        var dbaUser = CommandHelpers.ParseFlag(args, "--dba-user", "--dba") ?? "sysprogress";
        var dbaPassword = CommandHelpers.ParseFlag(args, "--dba-password", "--dba-pw")
                          ?? AnsiConsole.Prompt(new TextPrompt<string>(
                                  $"SQL DBA password for [cyan]{dbaUser.EscapeMarkup()}[/] (an existing SQL DBA):")
                              .Secret());

        var svc = services.GetRequiredService<SqlPrivilegeService>();
        var table = new Table().AddColumn("Database").AddColumn(grant ? "GRANT DBA" : "REVOKE DBA").AddColumn("ODBC login");
        // ok starts true and is ANDed with every grant and login result, so one failure makes the
        // call return false while the loop still processes every database; with no targets it
        // stays true.
        var ok = true;

        foreach (var db in targets)
        {
            var (success, detail) = grant
                ? await svc.GrantDbaAsync(db, dbaUser, dbaPassword, account)
                : await svc.RevokeDbaAsync(db, dbaUser, dbaPassword, account);
            ok &= success;

            // A revoke or a failed grant leaves a dash; a successful grant with a password tests
            // an ODBC login as the account, and without one it is marked not tested.
            var verdict = "[grey]—[/]";
            if (grant && success && !string.IsNullOrEmpty(accountPassword))
            {
                var (loginOk, loginDetail) = await svc.TestLoginAsync(db, account, accountPassword);
                ok &= loginOk;
                verdict = loginOk ? "[green]✓ verified[/]" : $"[red]✗ {Markup.Escape(loginDetail)}[/]";
            }
            else if (grant && success)
                verdict = "[grey]not tested (no --password)[/]";

            // Every database gets a row whatever the outcome, with the service's detail text
            // escaped.
            table.AddRow(db.EscapeMarkup(), success ? $"[green]✓[/] {Markup.Escape(detail)}" : $"[red]✗ {Markup.Escape(detail)}[/]", verdict);
        }
        AnsiConsole.Write(table);
        return ok;
    }

    private static async Task<int> GrantAsync(IServiceProvider services, string[] args, bool grant)
    {
        var account = CommandHelpers.ParseFlag(args, "--user", "-u");
        // An account name is required before credentials are gathered, as in add and remove.
        if (string.IsNullOrWhiteSpace(account))
        {
            AnsiConsole.MarkupLine("[red]--user is required.[/]");
            return Usage();
        }

        var prep = await PrepareAsync(services, args);
        if (prep is null) return 1;
        // Admin credentials are still demanded by PrepareAsync but discarded; the SQL statements
        // run as the --dba-user account inside GrantOnAsync.
        var (targets, _, _) = prep.Value;

        if (CommandHelpers.IsDryRun(args))
        {
            AnsiConsole.Write(new Rule(grant ? "[bold yellow]Grant SQL DBA — Dry Run[/]" : "[bold yellow]Revoke SQL DBA — Dry Run[/]").RuleStyle("yellow"));
            CommandHelpers.ShowDryRunBanner($"users {(grant ? "grant-dba" : "revoke-dba")} --user {account}");
            foreach (var target in targets)
                AnsiConsole.MarkupLine($"   [grey]{target.EscapeMarkup()}: {(grant ? "GRANT DBA TO" : "REVOKE DBA FROM")} \"{account.EscapeMarkup()}\" "
                                       + $"over DSN {target.EscapeMarkup()}SQL as --dba-user (default sysprogress){(grant ? ", then verify an ODBC login (give --password to enable)" : "")}[/]");
            AnsiConsole.MarkupLine("[grey]Add --execute to apply.[/]");
            return 0;
        }

        AnsiConsole.Write(new Rule(grant ? "[bold cyan]Grant SQL DBA[/]" : "[bold cyan]Revoke SQL DBA[/]").RuleStyle("grey"));

        // The account password comes only from --password/-p; when that flag is absent,
        // GrantOnAsync grants but skips the login test.
        var ok = await GrantOnAsync(services, targets, account, CommandHelpers.ParseFlag(args, "--password", "-p"), args, grant);

        // The hint appears only after a fully successful grant, since any failed database or login
        // makes ok false.
        if (grant && ok)
            AnsiConsole.MarkupLine($"[grey]{account.EscapeMarkup()} can now be the ODBC account in the bridge / Sync connection strings and in `setup odbc create --user {account.EscapeMarkup()}`.[/]");

        return ok ? 0 : 1;
    }

    private static async Task<int> RemoveAsync(IServiceProvider services, string[] args)
    {
        var account = CommandHelpers.ParseFlag(args, "--user", "-u");
        // An account name is required before any credentials are asked for.
        if (string.IsNullOrWhiteSpace(account))
        {
            AnsiConsole.MarkupLine("[red]--user is required.[/]");
            return Usage();
        }

        var prep = await PrepareAsync(services, args);
        if (prep is null) return 1;
        var (targets, adminUser, adminPassword) = prep.Value;

        if (CommandHelpers.IsDryRun(args))
        {
            AnsiConsole.Write(new Rule("[bold yellow]Remove database account — Dry Run[/]").RuleStyle("yellow"));
            CommandHelpers.ShowDryRunBanner($"users remove --user {account}");
            // The listed refusals for the last account or the tool's own login account describe
            // service behaviour; this method does not check them.
            foreach (var db in targets)
                AnsiConsole.MarkupLine($"   [grey]{db.EscapeMarkup()}: DELETE _User \"{account.EscapeMarkup()}\" "
                                       + "(refused if it is the last account or the one this tool logs in with)[/]");
            AnsiConsole.MarkupLine("[grey]Add --execute to apply.[/]");
            return 0;
        }

        AnsiConsole.Write(new Rule("[bold cyan]Remove database account[/]").RuleStyle("grey"));

        var svc = services.GetRequiredService<UserAdminService>();
        var results = await AnsiConsole.Status().Spinner(Spinner.Known.Dots)
            .StartAsync("Removing…", _ => svc.RemoveAsync(targets, adminUser, adminPassword, account));

        var table = new Table().AddColumn("Database").AddColumn("Result");
        foreach (var result in results)
            table.AddRow(result.DbName.EscapeMarkup(), result.Outcome switch
            {
                UserChangeOutcome.Applied => "[green]✓ removed[/]",
                UserChangeOutcome.NotPresent => "[grey]not present — skipped[/]",
                _ => $"[red]✗ failed[/] {Markup.Escape(result.Error ?? "")}",
            });
        AnsiConsole.Write(table);
        // Exit 0 needs no Failed result; Applied and NotPresent both pass, and an empty target
        // list passes trivially.
        return results.All(r => r.Outcome != UserChangeOutcome.Failed) ? 0 : 1;
    }

    private static string PromptPassword(string user)
    {
        // Both prompts are masked; a mismatch prints an error and returns "" rather than retrying,
        // so AddAsync aborts on its empty-password check.
        var first = AnsiConsole.Prompt(
            new TextPrompt<string>($"Password for [cyan]{user.EscapeMarkup()}[/]:").Secret());
        var second = AnsiConsole.Prompt(new TextPrompt<string>("Confirm password:").Secret());
        if (first != second)
        {
            AnsiConsole.MarkupLine("[red]Passwords do not match.[/]");
            return "";
        }
        return first;
    }
}
