using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Menu;
using Telvonex.Dalrofen.Dba.Infrastructure;
using Spectre.Console;

namespace Telvonex.Dalrofen.Dba.Cli;

/// <summary>
/// What <c>dalrofen-dba</c> with no arguments opens: the home screen (the verdict and its health
/// rows over the <see cref="HomeStatusBuilder"/> words), then the <see cref="MenuCatalog"/> areas.
/// Every choice runs one of the tool's own commands through the dispatcher it is handed; a command
/// that changes something goes through the mutation door (<see cref="CommandHelpers.ConfirmAction"/>:
/// preview, then execute with <c>--execute</c>, or cancel).
/// </summary>
internal static class InteractiveMenu
{
    /// <summary>How a command takes its database, read from its usage line in the help catalog.</summary>
    internal enum DatabaseArgument { None, Required, Optional, Flag }

    private const string AllDatabases = "All databases";
    private const string Back = "← Back";

    /// <summary>
    /// Runs the menu until the operator quits. On a console that cannot answer a prompt it prompts
    /// nothing and returns 1.
    /// </summary>
    public static async Task<int> RunAsync(
        Func<string[], Task<int>> run,
        Func<string, Task<IReadOnlyList<string>>> listApplyTables,
        Func<bool, Task<DashboardSnapshot>> collect,
        Func<Task<IReadOnlyList<string>>> databaseNames)
    {
        if (!CommandHelpers.CanPrompt())
        {
            Console.Error.WriteLine("The menu needs an interactive console. Run 'dalrofen-dba help' for the commands.");
            return 1;
        }

        var menu = new Session(run, listApplyTables, collect, databaseNames);
        while (true)
        {
            var status = HomeStatusBuilder.Build(await collect(false), DateTime.UtcNow);
            AnsiConsole.Write(new Rule("[bold cyan]dalrofen-dba[/]").RuleStyle("grey"));
            DashboardView.RenderVerdict(status, showPaths: true);
            var rows = new Grid().AddColumn().AddColumn();
            foreach (var row in status.Rows)
                rows.AddRow($"[grey]{Markup.Escape(row.Label)}[/]", row.Unhealthy ? $"[red]{Markup.Escape(row.Value)}[/]" : Markup.Escape(row.Value));
            AnsiConsole.Write(rows);
            AnsiConsole.WriteLine();

            // The most urgent concern's screen comes first, so pressing Enter opens it.
            var choices = new List<(string Label, Func<Task<bool>> Open)>();
            if (status.Concerns.Select(c => MenuCatalog.Find(c.ActionId)).FirstOrDefault(a => a is not null) is { } urgent)
                choices.Add(($"[yellow]Fix first:[/] {Markup.Escape(urgent.Label)}", async () => { await menu.RunActionAsync(urgent); return true; }));
            choices.Add((Markup.Escape(MenuCatalog.OverviewAction.Label), async () => { await menu.OverviewAsync(); return true; }));
            foreach (var section in MenuCatalog.Sections)
                choices.Add((Markup.Escape(section.Label), async () => { await menu.SectionAsync(section); return true; }));
            choices.Add(("Quit", () => Task.FromResult(false)));

            var picked = AnsiConsole.Prompt(new SelectionPrompt<(string Label, Func<Task<bool>> Open)>()
                .Title("What would you like to do?")
                .PageSize(15)
                .UseConverter(c => c.Label)
                .AddChoices(choices));
            if (!await picked.Open())
                return 0;
        }
    }

    /// <summary>
    /// The choice list an area option opens (backup, recovery log, storage, password, accounts, sites,
    /// settings), or null when the option runs its command directly.
    /// </summary>
    internal static IReadOnlyList<MenuAction>? ChoicesFor(string actionId) => actionId switch
    {
        "backup" => MenuCatalog.BackupChoices,
        "ai" => MenuCatalog.AfterImageChoices,
        "structure" => MenuCatalog.StructureChoices,
        "creds" => MenuCatalog.CredsChoices,
        "users" => MenuCatalog.UserChoices,
        "profile" => MenuCatalog.ProfileChoices,
        "setup" => MenuCatalog.SetupChoices,
        _ => null,
    };

    /// <summary>
    /// Whether and how the command takes a database: <c>&lt;db&gt;</c> required, <c>[db|all]</c> or
    /// <c>[db]</c> optional and positional, <c>[--db …]</c> as a flag — as its help usage says.
    /// </summary>
    internal static DatabaseArgument DatabaseArgumentFor(IReadOnlyList<string> words)
    {
        var usage = CommandHelpCatalog.Resolve(words)?.Usage ?? "";
        if (usage.Contains("<db>")) return DatabaseArgument.Required;
        if (usage.Contains("[db|all]") || usage.Contains("[db]")) return DatabaseArgument.Optional;
        return usage.Contains("[--db ") ? DatabaseArgument.Flag : DatabaseArgument.None;
    }

    /// <summary>
    /// The command words a choice runs: Command, each word of Sub, then the database (positional or
    /// <c>--db</c>, none for all databases) and <c>--tables</c> when tables were picked.
    /// </summary>
    internal static string[] CommandWords(MenuAction action, string? database = null, IReadOnlyList<string>? tables = null)
    {
        var words = new List<string> { action.Command };
        if (action.Sub is not null)
            words.AddRange(action.Sub.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var slot = DatabaseArgumentFor(words);
        if (database is not null && (slot == DatabaseArgument.Required || database != "all"))
        {
            if (slot == DatabaseArgument.Flag) words.Add("--db");
            if (slot != DatabaseArgument.None) words.Add(database);
        }
        if (tables is { Count: > 0 })
            words.AddRange(["--tables", string.Join(',', tables)]);
        return [.. words];
    }

    /// <summary>Asks for one of <paramref name="actions"/>; null when the operator goes back.</summary>
    private static MenuAction? Pick(string title, IEnumerable<MenuAction> actions)
    {
        var back = new MenuAction("back", Back, "");
        var picked = AnsiConsole.Prompt(new SelectionPrompt<MenuAction>()
            .Title($"[bold]{Markup.Escape(title)}[/]")
            .UseConverter(a => ReferenceEquals(a, back) ? Back : Markup.Escape(a.Label))
            .AddChoices([.. actions, back]));
        return ReferenceEquals(picked, back) ? null : picked;
    }

    /// <summary>The screens of one menu session, over the delegates <see cref="RunAsync"/> was handed.</summary>
    private sealed class Session(
        Func<string[], Task<int>> run,
        Func<string, Task<IReadOnlyList<string>>> listApplyTables,
        Func<bool, Task<DashboardSnapshot>> collect,
        Func<Task<IReadOnlyList<string>>> databaseNames)
    {
        /// <summary>One area: its options until the operator goes back.</summary>
        public async Task SectionAsync(MenuSection section)
        {
            while (true)
            {
                var picked = Pick(section.Label, section.Actions);
                if (picked is null) return;
                await RunActionAsync(picked);
            }
        }

        /// <summary>
        /// The System overview screen: 1–8 open a group, H live metrics, R refresh, Q back.
        /// </summary>
        public async Task OverviewAsync()
        {
            var live = false;
            while (true)
            {
                var snapshot = await collect(live);
                DashboardView.RenderVerdict(HomeStatusBuilder.Build(snapshot, DateTime.UtcNow), showPaths: true);
                DashboardView.Render(snapshot, showKeys: true, MenuCatalog.Sections.Count);
                while (true)
                {
                    var key = AnsiConsole.Console.Input.ReadKey(intercept: true);
                    if (key is null) return;
                    var c = char.ToUpperInvariant(key.Value.KeyChar);
                    if (c == 'Q' || key.Value.Key == ConsoleKey.Escape) return;
                    if (c == 'H') { live = true; break; }
                    if (c == 'R') break;
                    var group = c - '1';
                    if (group >= 0 && group < Math.Min(MenuCatalog.Sections.Count, 8))
                    {
                        await SectionAsync(MenuCatalog.Sections[group]);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs one option: its choice list first when it has one, then the database and tables it
        /// takes, then the command — through the mutation door when the command changes something.
        /// </summary>
        public async Task RunActionAsync(MenuAction action)
        {
            var briefingId = action.Id;
            if (ChoicesFor(action.Id) is { } choices)
            {
                var picked = Pick(action.Label, choices);
                if (picked is null) return;
                briefingId = action.Id + "-" + picked.Id;
                action = picked;
            }

            var words = CommandWords(action);
            string? database = null;
            var slot = DatabaseArgumentFor(words);
            if (slot != DatabaseArgument.None)
            {
                var names = (await databaseNames()).ToList();
                if (slot != DatabaseArgument.Required) names.Insert(0, AllDatabases);
                var chosen = AnsiConsole.Prompt(new SelectionPrompt<string>().Title("Which database?").AddChoices(names));
                database = chosen == AllDatabases ? "all" : chosen;
            }

            IReadOnlyList<string>? tables = null;
            if (words is ["schema", "apply", ..] && database is not null and not "all"
                && await listApplyTables(database) is { Count: > 0 } shipped)
            {
                tables = AnsiConsole.Prompt(new MultiSelectionPrompt<string>()
                    .Title($"Tables to load into {Markup.Escape(database)} [grey](none picked = every table)[/]")
                    .NotRequired()
                    .AddChoices(shipped));
            }

            var args = CommandWords(action, database, tables);
            var commandLine = "dalrofen-dba " + string.Join(' ', args);
            if (CommandHelpCatalog.Resolve(args)?.HasMutation != true)
            {
                if (ActionBriefings.For(briefingId) is { } brief) CommandHelpers.RenderBriefing(brief);
                await run(args);
                return;
            }

            var choice = CommandHelpers.ConfirmAction(briefingId, commandLine);
            if (choice == CommandHelpers.ActionChoice.Cancel) return;
            if (choice == CommandHelpers.ActionChoice.Preview
                && (await run(args) != 0 || !CommandHelpers.ConfirmExecute(commandLine)))
                return;
            await run([.. args, "--execute"]);
        }
    }
}
