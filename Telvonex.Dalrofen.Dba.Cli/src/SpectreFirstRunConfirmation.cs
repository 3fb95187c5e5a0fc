using Spectre.Console;
using Telvonex.Dalrofen.Dba.Cli.Commands;
using Telvonex.Dalrofen.Dba.Configuration;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure;

namespace Telvonex.Dalrofen.Dba.Cli;

/// <summary>
/// ONE screen that shows what this machine discovered — the paths, and the
/// broker host, which is derived from the machine rather than chosen — and
/// offers to save the lot in one go.
///
/// Prompts nothing without a console — a redirected pipe must not hang on a
/// Spectre prompt.
/// </summary>
internal sealed class SpectreFirstRunConfirmation : IFirstRunConfirmation
{
    public Task<FirstRunDecision?> ConfirmAsync(
        FirstRunOffer offer, DalrofenEnvironment effective, string effectiveHost)
    {
        // IsOutputRedirected covers tests, scripts and `| Out-File`, where a
        // Spectre prompt would block forever.
        if (CommandHelpers.PromptsSuppressed
            || !AnsiConsole.Profile.Capabilities.Interactive
            || Console.IsInputRedirected || Console.IsOutputRedirected)
            return Task.FromResult<FirstRunDecision?>(null);

        AnsiConsole.WriteLine();
        AnsiConsole.Write(new Rule("[bold cyan]This host's paths[/]").RuleStyle("grey"));

        var table = new Table();
        table.AddColumn("Setting");
        table.AddColumn("Value");
        table.AddColumn("Saves");
        // A null offer field means the value is already configured, so the row shows the effective
        // value and is not saved.
        table.AddRow("OpenEdge DLC", Cell(offer.DlcPath ?? effective.DlcPath),
            offer.DlcPath == null ? "no — configured"
                : $"yes — {OePathValidator.ReadVersion(effective.DlcPath) ?? "unknown"} ({effective.DlcDiscoverySource})");
        table.AddRow("Dalrofen root", Cell(offer.DalrofenRoot ?? effective.DalrofenRoot),
            offer.DalrofenRoot != null ? "yes" : "no — configured");
        table.AddRow("DB data path", Cell(offer.DbDataPath ?? effective.DbDataPath),
            offer.DbDataPath != null ? "yes" : "no — configured");
        table.AddRow("Backup path", Cell(offer.BackupPath ?? effective.BackupPath),
            offer.BackupPath != null ? "yes" : "no — configured");
        // The host is shown from effectiveHost rather than the offer, because it comes from the
        // machine and is offered only when not configured.
        table.AddRow("Broker host", Cell(effectiveHost),
            offer.Host != null ? "yes — this machine's name (what brokers bind)" : "no — configured");
        // The whole point of -Mpb/-Ma is that a NEW machine's brokers get
        // secondary ranges, so discovered values would defeat it — and like
        // the host, there is no sensible discovered value to show.
        if (offer.SecondaryMpb is { } secondaryMpb)
            table.AddRow("SQL broker (per database)",
                Cell($"-Mpb {secondaryMpb} -Ma {offer.SecondaryMa ?? 1}, " +
                     $"{offer.SecondaryReserve ?? secondaryMpb} reserved in -n"),
                "yes — new-host sizing; change later with setup generate --secondary-mpb / --secondary-ma / --secondary-reserve");

        AnsiConsole.Write(table);
        AnsiConsole.MarkupLine("[grey]Saved to the machine-local overlay, so later runs and scheduled tasks keep using them.[/]");

        var choice = AnsiConsole.Prompt(new SelectionPrompt<string>()
            .AddChoices("Use these", "Edit…", "Don't save"));

        if (choice == "Don't save")
        {
            AnsiConsole.MarkupLine("[yellow]Not saved[/] — this run uses the discovered values, and the tool will ask again next time.");
            // Not saving still returns a decision, so this run proceeds with discovered values
            // while the next run asks again.
            return Task.FromResult<FirstRunDecision?>(new FirstRunDecision(false, null));
        }
        if (choice == "Use these")
            return Task.FromResult<FirstRunDecision?>(new FirstRunDecision(true, null));

        AnsiConsole.MarkupLine("[grey]Enter a new value, or Enter to keep the one shown. A path this machine cannot use is refused.[/]");
        // Only offered fields are edited; a null field stays null through Edit so configured
        // values are never overwritten, and the secondary sizing fields carry over unchanged.
        var edited = offer with
        {
            DlcPath     = Edit("OpenEdge DLC path", offer.DlcPath, p => EnvironmentOverrides.IsUsableDlcPath(p), "not an OpenEdge installation"),
            DalrofenRoot  = Edit("Dalrofen root", offer.DalrofenRoot, p => EnvironmentOverrides.IsUsableDirectory(p), "folder not found"),
            DbDataPath  = Edit("DB data path", offer.DbDataPath, p => EnvironmentOverrides.IsUsableDirectory(p), "folder not found"),
            BackupPath  = Edit("Backup path", offer.BackupPath, p => EnvironmentOverrides.IsUsableBackupPath(p), "folder and its parent are missing"),
            Host        = offer.Host == null ? null : AskUntil("Broker host", offer.Host,
                            h => !string.IsNullOrWhiteSpace(h), "a host name is required"),
        };
        return Task.FromResult<FirstRunDecision?>(new FirstRunDecision(true, edited));
    }

    private static string Cell(string? value) => (value ?? "—").EscapeMarkup();

    /// Re-asks until the value is acceptable — Enter keeps the one shown, so a
    /// stray keypress cannot save a path this machine cannot use.
    private static string? Edit(string label, string? proposed, Func<string, bool> acceptable, string rejection)
        => proposed == null ? null : AskUntil(label, proposed, acceptable, rejection);

    private static string AskUntil(string label, string current, Func<string, bool> acceptable, string rejection)
    {
        while (true)
        {
            // Enter returns the current value as the default, which is then validated like typed
            // input.
            var value = AnsiConsole.Ask<string>($"[cyan]{label}[/] [grey](Enter keeps the one shown)[/]", current);
            // No way out of the loop except an accepted value, so a shown value that fails its own
            // check must be replaced before the prompt ends.
            if (acceptable(value)) return value;
            AnsiConsole.MarkupLine($"[yellow]⚠[/] {rejection.EscapeMarkup()} — try again.");
        }
    }
}
