/*
 * Implements the setup subcommands for firewall rules, TCP port reservations, ODBC DSNs and
 * configuration display, as handlers on the Program class. Each handler takes the first argument
 * not starting with '-' as its subcommand, lowercased, with a default when there is none. The
 * firewall, ports and ODBC handlers also read a dry-run flag, resolve the environment first and
 * return 1 if that yields null, then use the cluster's databases as the source of names and ports.
 * Actions that change the machine call CommandHelpers.EnsureElevated and return its code when it
 * yields one. Listing, testing and config display don't.
 */
using Telvonex.Observability;
using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure;
using Telvonex.Dalrofen.Dba.Infrastructure.Firewall;
using Telvonex.Dalrofen.Dba.Infrastructure.Odbc;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli;

partial class Program
{
    /// <summary>
    /// Handles "setup firewall" with add/open, remove/delete and list. An unrecognised subcommand
    /// matches no case and returns 0 without printing anything.
    /// </summary>
    static async Task<int> SetupFirewallAsync(IServiceProvider services, string[] args)
    {
        // The subcommand is the first argument without a leading '-'. A flag value placed before
        // it, as in "--user x add", would be taken as the subcommand, so the subcommand has to
        // come before any flag that takes a value.
        var subCommand = args.FirstOrDefault(a => !a.StartsWith('-'))?.ToLowerInvariant() ?? "list";
        var dryRun = CommandHelpers.IsDryRun(args);

        // The resolved environment isn't kept. Only its null result matters here, and it stops the
        // command before any service is used.
        if (await CommandHelpers.ResolveEnvironmentAsync(services) is null) return 1;

        var cluster = CommandHelpers.ResolveCluster(services);
        var fwSvc = services.GetRequiredService<FirewallService>();

        switch (subCommand)
        {
            case "add":
            case "open":
                {
                    if (dryRun)
                    {
                        AnsiConsole.Write(new Rule("[bold yellow]Firewall — Dry Run[/]").RuleStyle("yellow"));
                        CommandHelpers.ShowDryRunBanner("setup firewall add");
                        AnsiConsole.MarkupLine("[bold yellow]Would create Windows Firewall rules:[/]");
                        AnsiConsole.WriteLine();
                        foreach (var db in cluster.StartupOrder())
                        {
                            AnsiConsole.MarkupLine($"  [cyan]{db.Name}[/] 4GL → port [green]{db.FourGLPort}[/]");
                            AnsiConsole.MarkupLine($"  [cyan]{db.Name}[/] SQL → port [green]{db.SqlPort}[/]");
                        }
                        AnsiConsole.WriteLine();
                        // The count is two rules per entry in cluster.Databases, one 4GL port and
                        // one SQL port. For example, 3 databases give 6 rules. The listing above
                        // walks StartupOrder instead.
                        AnsiConsole.MarkupLine($"[yellow]Would add {cluster.Databases.Count * 2} inbound TCP rules[/]");
                        AnsiConsole.MarkupLine("[grey]Add --execute to apply.[/]");
                        return 0;
                    }

                    // A non-null value from EnsureElevated is used as the exit code, so nothing
                    // below runs without elevation.
                    var rc = CommandHelpers.EnsureElevated("setup firewall add"); if (rc != null) return rc.Value;
                    AnsiConsole.Write(new Rule("[bold cyan]Firewall — Add Rules[/]").RuleStyle("grey"));
                    // The rule additions run inside a console spinner, and the lambda's result is
                    // passed out as the command's result. Each rule then gets its own ✓/✗ line,
                    // with the port shown only on success.
                    var result = await AnsiConsole.Status().Spinner(Spinner.Known.Dots).StartAsync("Adding firewall rules...", async ctx =>
                    {
                        return await fwSvc.AddRulesAsync();
                    });
                    AnsiConsole.WriteLine();
                    foreach (var r in result.Rules)
                        AnsiConsole.MarkupLine(r.Success ? $"  [green]✓[/] {r.Name} (port {r.Port})" : $"  [red]✗[/] {r.Name}: failed");
                    break;
                }
            case "remove":
            case "delete":
                {
                    if (dryRun)
                    {
                        AnsiConsole.Write(new Rule("[bold yellow]Firewall — Dry Run[/]").RuleStyle("yellow"));
                        CommandHelpers.ShowDryRunBanner("setup firewall remove");
                        AnsiConsole.MarkupLine("[yellow]Would remove all Dalrofen DBA firewall rules.[/]");
                        AnsiConsole.MarkupLine("[grey]Add --execute to apply.[/]");
                        return 0;
                    }

                    var rc = CommandHelpers.EnsureElevated("setup firewall remove"); if (rc != null) return rc.Value;
                    AnsiConsole.Write(new Rule("[bold cyan]Firewall — Remove Rules[/]").RuleStyle("grey"));
                    // Removal runs without a spinner, and each removed rule is reported by name
                    // only.
                    var result = await fwSvc.RemoveRulesAsync();
                    AnsiConsole.WriteLine();
                    foreach (var r in result.Rules)
                        AnsiConsole.MarkupLine(r.Success ? $"  [green]✓[/] {r.Name} removed" : $"  [red]✗[/] {r.Name}: failed");
                    break;
                }
            case "list":
                {
                    AnsiConsole.Write(new Rule("[bold cyan]Firewall Rules[/]").RuleStyle("grey"));
                    var rules = await fwSvc.ListRulesAsync();
                    // An empty list prints a note instead of an empty table.
                    if (rules.Count == 0)
                    {
                        AnsiConsole.MarkupLine("[grey]No Dalrofen DBA firewall rules found.[/]");
                    }
                    else
                    {
                        var table = new Table().AddColumn("Rule").AddColumn("Port");
                        foreach (var r in rules)
                            table.AddRow(r.Name, r.Port.ToString());
                        AnsiConsole.Write(table);
                    }
                    break;
                }
        }
        return 0;
    }

    /// <summary>
    /// Handles "setup ports": it shows, reserves or releases Windows excluded TCP port ranges for
    /// each database's two broker ports. The default subcommand is "status".
    /// </summary>
    static async Task<int> SetupPortsAsync(IServiceProvider services, string[] args)
    {
        var subCommand = args.FirstOrDefault(a => !a.StartsWith('-'))?.ToLowerInvariant() ?? "status";
        var dryRun = CommandHelpers.IsDryRun(args);

        if (await CommandHelpers.ResolveEnvironmentAsync(services) is null) return 1;
        var cluster = CommandHelpers.ResolveCluster(services);

        // Flattens the cluster into one (Name, Kind, Port) entry per broker, in startup order. For
        // example, 2 databases give 4 entries: db1 4GL, db1 SQL, db2 4GL, db2 SQL.
        var ports = cluster.StartupOrder()
            .SelectMany(d => new[] { (d.Name, Kind: "4GL", Port: d.FourGLPort), (d.Name, Kind: "SQL", Port: d.SqlPort) })
            .ToList();

        // Every subcommand, including dry runs and usage, stops here with exit code 0 on anything
        // but Windows.
        if (!OperatingSystem.IsWindows())
        {
            AnsiConsole.MarkupLine("[yellow]Port reservation is a Windows feature (netsh excluded port ranges).[/]");
            return 0;
        }

        switch (subCommand)
        {
            case "status":
            case "show":
            case "list":
                {
                    AnsiConsole.Write(new Rule("[bold cyan]Ports — Reservation Status[/]").RuleStyle("grey"));
                    // The excluded ranges are read once and reused to classify every port in the
                    // loop.
                    var excluded = WindowsPortReservations.GetExcludedTcpRanges();
                    var table = new Table()
                        .AddColumn("Database").AddColumn("Broker").AddColumn("Port").AddColumn("Reservation");
                    int conflicts = 0;
                    foreach (var (name, kind, port) in ports)
                    {
                        var state = WindowsPortReservations.Classify(port, excluded);
                        // Only the two named reservation kinds get their own label. Any other
                        // value shows as "free".
                        string label = state switch
                        {
                            WindowsPortReservations.ReservationKind.ReservedForDalrofen => "[green]reserved for Dalrofen ✓[/]",
                            WindowsPortReservations.ReservationKind.ExcludedOther => "[red]taken by WinNAT ⚠[/]",
                            _ => "[grey]free[/]",
                        };
                        // Only ports held outside Dalrofen count as conflicts. "Free" ports are not
                        // a problem, they are just not claimed.
                        if (state == WindowsPortReservations.ReservationKind.ExcludedOther) conflicts++;
                        table.AddRow(name, kind, port.ToString(), label);
                    }
                    AnsiConsole.Write(table);
                    // The hint to run "reserve" appears only when at least one port was classified
                    // as held outside Dalrofen. The exit code is 0 in both cases.
                    if (conflicts > 0)
                        AnsiConsole.MarkupLine("[yellow]Some ports are held by WinNAT — run [cyan]dalrofen-dba setup ports reserve[/] to claim them for Dalrofen.[/]");
                    else
                        AnsiConsole.MarkupLine("[grey]No WinNAT conflicts. 'free' ports bind fine; 'reserved for Dalrofen' is the persistent claim.[/]");
                    return 0;
                }
            case "reserve":
            case "add":
            case "fix":
                {
                    if (dryRun)
                    {
                        AnsiConsole.Write(new Rule("[bold yellow]Ports — Dry Run[/]").RuleStyle("yellow"));
                        CommandHelpers.ShowDryRunBanner("setup ports reserve");
                        AnsiConsole.MarkupLine($"[yellow]Would persistently reserve {ports.Count} TCP ports for Dalrofen (and bounce WinNAT):[/]");
                        foreach (var (name, kind, port) in ports)
                            AnsiConsole.MarkupLine($"  [grey]netsh int ipv4 add excludedportrange tcp {port} (1)  — {name} {kind}[/]");
                        AnsiConsole.MarkupLine("[grey]Add --execute to apply (requires Administrator).[/]");
                        return 0;
                    }

                    var rc = CommandHelpers.EnsureElevated("setup ports reserve"); if (rc != null) return rc.Value;
                    AnsiConsole.Write(new Rule("[bold cyan]Ports — Reserve[/]").RuleStyle("grey"));
                    // ReservePorts runs synchronously, so it is moved to the thread pool. It
                    // returns a success flag and a text summary, and the summary is printed before
                    // the verdict.
                    var (ok, summary) = await Task.Run(() =>
                        WindowsPortReservations.ReservePorts(ports.Select(p => p.Port)));
                    AnsiConsole.WriteLine(summary);
                    AnsiConsole.MarkupLine(ok
                        ? "[green]✓ Dalrofen ports reserved persistently. Run [cyan]dalrofen-dba start[/].[/]"
                        : "[red]✗ Some reservations failed — see the log above (are you elevated?).[/]");
                    // A failed reservation gives exit code 1, unlike the release path below.
                    return ok ? 0 : 1;
                }
            case "remove":
            case "delete":
            case "release":
                {
                    if (dryRun)
                    {
                        AnsiConsole.Write(new Rule("[bold yellow]Ports — Dry Run[/]").RuleStyle("yellow"));
                        CommandHelpers.ShowDryRunBanner("setup ports release");
                        AnsiConsole.MarkupLine($"[yellow]Would remove the persistent reservation for {ports.Count} Dalrofen ports.[/]");
                        AnsiConsole.MarkupLine("[grey]Add --execute to apply (requires Administrator).[/]");
                        return 0;
                    }

                    var rc = CommandHelpers.EnsureElevated("setup ports release"); if (rc != null) return rc.Value;
                    AnsiConsole.Write(new Rule("[bold cyan]Ports — Release[/]").RuleStyle("grey"));
                    // The success flag from ReleasePorts is discarded, so this path always prints
                    // "Done" and returns 0 whatever the summary says.
                    var (_, summary) = await Task.Run(() =>
                        WindowsPortReservations.ReleasePorts(ports.Select(p => p.Port)));
                    AnsiConsole.WriteLine(summary);
                    AnsiConsole.MarkupLine("[green]✓ Done.[/]");
                    return 0;
                }
            default:
                // Doubled brackets are Spectre's escape for a literal '[' and ']', so "--execute"
                // prints in single brackets instead of being read as a style tag.
                AnsiConsole.MarkupLine("[bold]Usage:[/] dalrofen-dba setup ports <status|reserve|release> [[--execute]]");
                return 0;
        }
    }

    /// <summary>
    /// Handles "setup odbc": it creates, tests or removes the Dalrofen DSNs with an ODBC user and
    /// password. Every path that reaches the switch returns 0, even when individual DSNs fail.
    /// </summary>
    static async Task<int> SetupOdbcAsync(IServiceProvider services, string[] args)
    {
        var subCommand = args.FirstOrDefault(a => !a.StartsWith('-'))?.ToLowerInvariant() ?? "list";
        var dryRun = CommandHelpers.IsDryRun(args);

        if (await CommandHelpers.ResolveEnvironmentAsync(services) is null) return 1;

        var cluster = CommandHelpers.ResolveCluster(services);
        var odbcSvc = services.GetRequiredService<OdbcService>();
        // Credentials are resolved for every subcommand. The resolved user appears only in the
        // informational message, and the resolved password is only a fallback for the ODBC
        // password.
        var (ourUser, ourPw) = await services.GetRequiredService<CredentialResolver>().ResolveAsync();
        var odbcUserFlag = CommandHelpers.ParseFlag(args, "--user", "-u");
        // Without --user or -u, the ODBC account defaults to sysprogress. With no --password or
        // -p, the password falls back to the tool's resolved password.
        var odbcUser = odbcUserFlag ?? "sysprogress";
        var odbcPw = CommandHelpers.ParseFlag(args, "--password", "-p") ?? ourPw;

        // A password is required only for create/add/test. A null, empty or whitespace-only
        // password exits with 1 before any account message or DSN work.
        if ((subCommand is "create" or "add" or "test") && string.IsNullOrWhiteSpace(odbcPw))
        {
            AnsiConsole.MarkupLine($"[red]✗ {CredentialResolver.MissingPasswordMessage("ODBC DSN creation").EscapeMarkup()}[/]");
            return 1;
        }

        // The ODBC path authenticates as SQL-92 *with user name + password*, and
        // only a SQL DBA (sysprogress, or an account granted DBA) completes it. The
        // tool's own account is 4GL-only, so an ODBC login as it hangs that
        // database's SQL server. Say so before running.
        if (subCommand is "create" or "add" or "test")
        {
            // The check is case-insensitive. An explicit --user sysprogress passes this check and
            // skips the note below, so no account message is printed at all.
            if (!odbcUser.Equals("sysprogress", StringComparison.OrdinalIgnoreCase))
                AnsiConsole.MarkupLine($"[yellow]⚠ ODBC account is '{odbcUser.EscapeMarkup()}'. On 10.2B only a SQL DBA completes an ODBC login — sysprogress by name, or an account you have run `users grant-dba` for. Anything else hangs the SQL server it lands on.[/]");
            else if (odbcUserFlag == null)
                AnsiConsole.MarkupLine($"[grey]ODBC account: [cyan]{odbcUser}[/] (the tool's own account '{ourUser.EscapeMarkup()}' is 4GL-only). Password: {(CommandHelpers.ParseFlag(args, "--password", "-p") == null ? "the resolved DB password — pass --password if sysprogress differs" : "as given")}. See 'dalrofen-dba users list'.[/]");
        }

        switch (subCommand)
        {
            case "create":
            case "add":
                {
                    if (dryRun)
                    {
                        AnsiConsole.MarkupLine("[yellow]Would create ODBC DSNs for all databases.[/]");
                        return 0;
                    }

                    var rc = CommandHelpers.EnsureElevated("setup odbc create"); if (rc != null) return rc.Value;
                    AnsiConsole.Write(new Rule("[bold cyan]ODBC — Create DSNs[/]").RuleStyle("grey"));
                    // Creation runs synchronously. A failure shows its error text escaped for
                    // markup, or nothing when the error is null.
                    var results = odbcSvc.CreateAllDsns(odbcUser, odbcPw);
                    foreach (var r in results)
                        AnsiConsole.MarkupLine(r.Success ? $"  [green]✓[/] {r.DsnName}" : $"  [red]✗[/] {r.DsnName}: {Markup.Escape(r.Error ?? "")}");
                    break;
                }
            // Testing has no dry-run branch and no elevation check, so it always runs against the
            // DSNs.
            case "test":
                {
                    AnsiConsole.Write(new Rule("[bold cyan]ODBC — Test DSNs[/]").RuleStyle("grey"));
                    var results = await odbcSvc.TestAllDsnsAsync(odbcUser, odbcPw);
                    foreach (var r in results)
                        AnsiConsole.MarkupLine(r.Success ? $"  [green]✓[/] {r.DsnName}" : $"  [red]✗[/] {r.DsnName}: {Markup.Escape(r.Error ?? "")}");
                    break;
                }
            case "remove":
            case "delete":
                {
                    if (dryRun)
                    {
                        AnsiConsole.MarkupLine("[yellow]Would remove all Dalrofen ODBC DSNs.[/]");
                        return 0;
                    }

                    var rc = CommandHelpers.EnsureElevated("setup odbc remove"); if (rc != null) return rc.Value;
                    AnsiConsole.Write(new Rule("[bold cyan]ODBC — Remove DSNs[/]").RuleStyle("grey"));
                    // Removal takes no credentials, but the password check above has already
                    // passed or been skipped for this subcommand.
                    var results = odbcSvc.RemoveAllDsns();
                    foreach (var r in results)
                        AnsiConsole.MarkupLine(r.Success ? $"  [green]✓[/] {r.DsnName} removed" : $"  [red]✗[/] {r.DsnName}: {Markup.Escape(r.Error ?? "")}");
                    break;
                }
            default:
                AnsiConsole.MarkupLine("[bold]Usage: dalrofen-dba setup odbc <create|test|remove> [[--user U]] [[--password P]] [[--execute]][/]");
                break;
        }
        return 0;
    }

    /// <summary>
    /// Handles "setup config". It loads the configuration without resolving an environment and
    /// either prints the loaded config or lists the file locations in use. The default subcommand
    /// is "show".
    /// </summary>
    static async Task<int> SetupConfigAsync(IServiceProvider services, string[] args)
    {
        var subCommand = args.FirstOrDefault(a => !a.StartsWith('-'))?.ToLowerInvariant() ?? "show";
        var configManager = services.GetRequiredService<ConfigManager>();
        // LoadAsync runs before the switch, because both "show" and "path" read state it fills in:
        // Config, LoadedFrom and OverlayInUse.
        await configManager.LoadAsync();

        switch (subCommand)
        {
            case "show":
                WriteConfigShow(configManager.Config);
                break;
            case "path":
                {
                    var store = services.GetRequiredService<IProtectedSecretStore>();
                    var profileStore = services.GetRequiredService<ProfileStore>();
                    // A null LoadedFrom or OverlayInUse prints a placeholder. Every path is
                    // escaped, since a '[' in a path would otherwise be read as Spectre markup.
                    AnsiConsole.MarkupLine($"[grey]Master config: {(configManager.LoadedFrom ?? "(not loaded)").EscapeMarkup()}[/]");
                    AnsiConsole.MarkupLine($"[grey]Local overlay: {(configManager.OverlayInUse ?? "(none)").EscapeMarkup()}[/]");
                    AnsiConsole.MarkupLine($"[grey]Credential store: {store.StorePath.EscapeMarkup()}[/]");
                    AnsiConsole.MarkupLine($"[grey]Profiles: {profileStore.StorePath.EscapeMarkup()}[/]");
                    break;
                }
            default:
                AnsiConsole.MarkupLine("[bold]Usage: dalrofen-dba setup config <show|path>[/]");
                break;
        }
        return 0;
    }
}
