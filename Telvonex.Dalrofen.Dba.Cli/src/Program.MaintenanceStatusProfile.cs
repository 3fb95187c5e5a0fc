/*
 * Two console commands live here. MaintenanceStatusAsync shows the maintenance window lease from
 * MaintenanceWindowStore, then probes each cluster database's broker port and holder state, and
 * then the lease's Windows services. RunProfileAsync loads the ProfileStore and takes its action
 * from the arguments. It lists, adds or updates, removes or activates development profiles, and
 * writes the store back after each change. The returned integer is the exit code: 0 on success, 1
 * when a required input is missing or a save fails.
 */
using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Infrastructure;
using Telvonex.Dalrofen.Dba.Infrastructure.Maintenance;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Microsoft.Extensions.DependencyInjection;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli;

internal partial class Program
{
    private static async Task<int> MaintenanceStatusAsync(IServiceProvider services)
    {
        var env = await CommandHelpers.ResolveEnvironmentAsync(services);
        // When no environment can be resolved, the command stops with exit code 1 before printing
        // anything.
        if (env == null) return 1;
        var cluster = CommandHelpers.ResolveCluster(services);
        var pm = services.GetRequiredService<OeProcessManager>();
        // A null lease means no window is open. An expired lease is still returned and reported as
        // a window.
        var lease = MaintenanceWindowStore.Read();
        AnsiConsole.Write(new Rule("[bold cyan]Maintenance Window — Status[/]").RuleStyle("grey"));
        if (lease == null)
            AnsiConsole.MarkupLine("[green]No maintenance window is open.[/]");
        else
        {
            // An expired lease stays in effect for this report, so its databases are still marked
            // "In window" below.
            var state = lease.Expired ? "[yellow]expired (renew or end it)[/]" : "[yellow]open[/]";
            // Reason, owner and machine are free text, so they are escaped to keep brackets from
            // being parsed as Spectre markup.
            AnsiConsole.MarkupLine($"Window {state}: [cyan]{lease.Reason.EscapeMarkup()}[/] by {lease.Owner.EscapeMarkup()} on {lease.Machine.EscapeMarkup()}");
            // The lease stores UTC times, and they are shown converted to this machine's local
            // time.
            AnsiConsole.MarkupLine($"[grey]Started {lease.StartedUtc.ToLocalTime():yyyy-MM-dd HH:mm}, expires {lease.ExpiresUtc.ToLocalTime():yyyy-MM-dd HH:mm}.[/]");
        }
        AnsiConsole.WriteLine();

        var table = new Table().AddColumn("Database").AddColumn("Broker port").AddColumn("Holder").AddColumn("In window");
        // Rows follow the cluster's startup order, and each database is probed one after another.
        foreach (var db in cluster.StartupOrder())
        {
            var portUp = await OeProcessManager.IsPortOpenAsync("127.0.0.1", db.FourGLPort, TimeSpan.FromSeconds(2));
            var holder = await pm.GetHolderStateAsync(db.Name);
            // The last column reads "yes" when the lease names the database, compared without
            // case, so "Sales" matches "sales".
            table.AddRow(
                db.Name.EscapeMarkup(),
                portUp ? $"[green]{db.FourGLPort} up[/]" : $"[red]{db.FourGLPort} down[/]",
                holder.State == DbHolderState.NoHolder ? "[grey]not in use[/]" : $"[yellow]{holder.Describe().EscapeMarkup()}[/]",
                lease != null && lease.Databases.Contains(db.Name, StringComparer.OrdinalIgnoreCase) ? "yes" : "[grey]—[/]");
        }
        AnsiConsole.Write(table);

        // Skipped when there is no lease or its service list is null or empty.
        if (lease?.Services is { Count: > 0 })
        {
            AnsiConsole.WriteLine();
            foreach (var svc in lease.Services)
            {
                // A service that is not running is reported as "stopped" if it exists and "not
                // installed" otherwise.
                var s = await WindowsServiceManager.QueryAsync(svc);
                AnsiConsole.MarkupLine(s.Running
                    ? $"  [green]✓[/] {svc.EscapeMarkup()}: running"
                    : $"  [red]✗[/] {svc.EscapeMarkup()}: {(s.Exists ? "stopped" : "not installed")}");
            }
        }
        return 0;
    }

    private static async Task<int> RunProfileAsync(IServiceProvider services, string[] args)
    {
        // The action is the first argument not starting with '-', lowercased. With no such
        // argument it is "list".
        var action = args.FirstOrDefault(x => !x.StartsWith('-'))?.ToLowerInvariant() ?? "list";
        var store = services.GetRequiredService<ProfileStore>();
        // Profiles must be loaded before any branch reads or changes them.
        await store.LoadAsync();
        switch (action)
        {
            case "list":
                AnsiConsole.Write(new Rule("[bold cyan]Development Profiles[/]").RuleStyle("grey"));
                if (store.Profiles.Count == 0)
                {
                    AnsiConsole.MarkupLine("[grey]No profiles defined. Use 'profile add' to create one.[/]");
                    return 0;
                }
                {
                    var t = new Table()
                        .AddColumn("Name")
                        .AddColumn("Host")
                        .AddColumn("Users")
                        .AddColumn("Active");
                    foreach (var pr in store.Profiles)
                    {
                        // A blank host is shown as "inherit" rather than left empty.
                        t.AddRow(
                            pr.Name,
                            string.IsNullOrWhiteSpace(pr.Host) ? "[grey]inherit[/]" : pr.Host,
                            pr.UserCount.ToString(),
                            pr.IsActive ? "[green]✓[/]" : "");
                    }
                    AnsiConsole.Write(t);
                    return 0;
                }
            // The same branch creates a new profile or updates an existing one with the same name.
            case "add" or "create":
                {
                    var pName = CommandHelpers.ParseFlag(args, "--name", "-n");
                    var pHost = CommandHelpers.ParseFlag(args, "--host");
                    var pUsers = CommandHelpers.ParseFlag(args, "--users", "-u");
                    if (string.IsNullOrWhiteSpace(pName))
                    {
                        AnsiConsole.MarkupLine("[red]Profile name is required: dalrofen-dba profile add --name <name>[/]");
                        return 1;
                    }
                    var existingP = store.Get(pName);
                    // CreatedAt is set only for a new profile, so an update keeps the original
                    // creation time.
                    var prof = existingP ?? new Core.Models.DevProfile { Name = pName, CreatedAt = DateTime.UtcNow };
                    // A blank --host leaves the stored host unchanged.
                    if (!string.IsNullOrWhiteSpace(pHost))
                        prof.Host = pHost;
                    // The user count is set for a new profile or when --users is given. A value
                    // that does not parse falls back to 30, so "--users abc" gives 30. An update
                    // without --users keeps the old count.
                    if (existingP == null || pUsers != null)
                        prof.UserCount = int.TryParse(pUsers, out var u) ? u : 30;
                    // This is set on every add or update, so updating without --no-secondary turns
                    // the secondary broker back on.
                    prof.SecondaryBroker = !args.Any(x => x == "--no-secondary");
                    // Data path, user and password follow the same rule as host: blank or missing
                    // values keep what is stored.
                    var pData = CommandHelpers.ParseFlag(args, "--data-path", "-d");
                    if (!string.IsNullOrWhiteSpace(pData))
                        prof.DbDataPath = pData;
                    var pUser = CommandHelpers.ParseFlag(args, "--user", "-U");
                    if (!string.IsNullOrWhiteSpace(pUser))
                        prof.DbUser = pUser;
                    var pPw = CommandHelpers.ParseFlag(args, "--password", "-P");
                    if (!string.IsNullOrWhiteSpace(pPw))
                        prof.DbPassword = pPw;
                    store.AddOrUpdate(prof);
                    // If the save fails the command returns 1, and no success message is printed.
                    if (!await CommandHelpers.TrySaveProfilesAsync(store))
                        return 1;
                    var phost = string.IsNullOrWhiteSpace(prof.Host) ? "inherit" : prof.Host;
                    AnsiConsole.MarkupLine($"[green]✓ Profile '{pName}' {(existingP != null ? "updated" : "added")}" +
                        $"[/] [grey](host {phost}, users {prof.UserCount}, secondary {(prof.SecondaryBroker ? "on" : "off")})[/]");
                    AnsiConsole.MarkupLine($"[grey]Activate it with:[/] [cyan]dalrofen-dba profile activate --name {pName}[/]");
                    return 0;
                }
            case "remove" or "delete":
                {
                    var pName = CommandHelpers.ParseFlag(args, "--name", "-n");
                    if (string.IsNullOrWhiteSpace(pName))
                    {
                        AnsiConsole.MarkupLine("[red]Profile name is required: dalrofen-dba profile remove --name <name>[/]");
                        return 1;
                    }
                    // The store is written only when a profile was removed. A missing name is
                    // reported in yellow but still returns 0.
                    if (store.Remove(pName))
                    {
                        if (!await CommandHelpers.TrySaveProfilesAsync(store))
                            return 1;
                        AnsiConsole.MarkupLine($"[green]✓ Profile '{pName}' removed.[/]");
                    }
                    else
                    {
                        AnsiConsole.MarkupLine($"[yellow]Profile '{pName}' not found.[/]");
                    }
                    return 0;
                }
            case "use" or "activate":
                {
                    var pName = CommandHelpers.ParseFlag(args, "--name", "-n");
                    if (string.IsNullOrWhiteSpace(pName))
                    {
                        AnsiConsole.MarkupLine("[red]Profile name is required.[/]");
                        return 1;
                    }
                    // Activating requires an existing profile, which is checked before the active
                    // flag is changed.
                    if (store.Get(pName) == null)
                    {
                        AnsiConsole.MarkupLine($"[red]Profile '{pName}' not found. Use 'profile list'.[/]");
                        return 1;
                    }
                    // The active profile is changed in memory first and then saved. A failed save
                    // returns 1.
                    store.SetActive(pName);
                    if (!await CommandHelpers.TrySaveProfilesAsync(store))
                        return 1;
                    // The profile is fetched again so the summary shows the stored host, user
                    // count and data path.
                    var pAct = store.Get(pName);
                    AnsiConsole.MarkupLine($"[green]✓ Profile '{pName}' is now active.[/]");
                    var phostAct = string.IsNullOrWhiteSpace(pAct.Host) ? "inherit (this machine's name)" : pAct.Host;
                    var pdata = string.IsNullOrWhiteSpace(pAct.DbDataPath) ? "inherit" : pAct.DbDataPath;
                    AnsiConsole.MarkupLine(
                        $"[grey]start/generate/backup will now target host [cyan]{phostAct}[/], {pAct.UserCount} users, data path [cyan]{pdata}[/].[/]");
                    return 0;
                }
            // An unrecognised action prints nothing and returns 0.
            default:
                return 0;
        }
    }
}
