using Telvonex.Axiom.Components.Layout;
using Telvonex.Dalrofen.Dba.Core.Menu;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using static Telvonex.Axiom.Components.Layout.Badge;

namespace Telvonex.Dalrofen.Dba.Web.Components;

/// <summary>
/// What each change does and how disruptive it is, so a head administrator can do administrator work
/// without memorising a command per task. Every action in a group is listed with its impact, what it
/// does and the command to copy into an elevated terminal, since the service behind the page cannot
/// run them itself.
///
/// The wording, cost and warning of each action come from <see cref="ActionBriefings"/>; the impact
/// key (<see cref="Impacts"/>, <see cref="ImpactBadge"/>, <see cref="ImpactDescription"/>) and the
/// order of the groups (<see cref="SectionOrder"/>) are display-only lookups held here.
/// </summary>
public class OperationsTab : ComponentBase
{
    private const string ElevationNote =
        "<div class=\"mb-6 rounded border border-border-muted bg-surface-sunken/40 p-3 text-sm text-text-muted\">\r\n" +
        "    The bridge service is not elevated, so it cannot run these itself. Copy a command into an\r\n" +
        "    <strong class=\"text-text\">elevated</strong> terminal on this server, then Refresh.\r\n" +
        "    Anything that changes state is a dry run until <code>-x</code> (<code>--execute</code>).\r\n" +
        "</div>\r\n\r\n";

    /// <summary>
    /// The order the groups read in on the menu, expected daily use first and diagnostics last.
    /// </summary>
    private static readonly string[] SectionOrder =
    [
        "databases",
        "backups-recovery",
        "maintenance",
        "storage",
        "schema",
        "scheduled-jobs",
        "setup-access",
        "help-diagnostics"
    ];

    /// <summary>Every impact, least severe first: the severity key at the top.</summary>
    private static readonly ActionImpact[] Impacts =
    [
        ActionImpact.ReadOnly,
        ActionImpact.SafeWhileWorking,
        ActionImpact.Disruptive,
        ActionImpact.Destructive
    ];

    /// <summary>
    /// Sequence numbers mark source positions, not items. The loops reuse the same numbers on every
    /// pass, which lets Blazor's diff match each repeated block to its place in the code. Each
    /// number must stay unique within its builder and fixed across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The note is a constant written here, so it is inserted as raw markup without escaping.
        // Anything added to it later is also emitted as HTML.
        builder.AddMarkupContent(0, ElevationNote);

        builder.OpenComponent<Card>(1);
        builder.AddComponentParameter(2, "Class", "mb-6");
        // The header and body fragments run on their own builders, so their sequence numbers do
        // not clash with those in this method.
        builder.AddComponentParameter(3, "Header", (RenderFragment)(header =>
            header.AddMarkupContent(4, "<strong class=\"text-sm text-text\">Reading the risk</strong>")));
        builder.AddComponentParameter(5, "Body", (RenderFragment)RenderImpactKey);
        builder.CloseComponent();

        // Sections is a computed property, so the catalogue lookup runs again on every render and
        // the groups always follow SectionOrder, not the catalogue's own order.
        foreach (var section in Sections)
        {
            builder.OpenComponent<Card>(6);
            builder.AddComponentParameter(7, "Class", "mb-6");
            builder.AddComponentParameter(8, "Header", (RenderFragment)(header =>
            {
                header.OpenElement(9, "strong");
                header.AddAttribute(10, "class", "text-sm text-text");
                header.AddContent(11, section.Label);
                header.CloseElement();
            }));
            // The lambda captures the loop variable. C# gives each foreach pass its own variable,
            // so every card keeps its own section.
            builder.AddComponentParameter(12, "Body", (RenderFragment)(body => RenderSection(body, section)));
            builder.CloseComponent();
        }
    }

    /// <summary>The severity key: each impact's badge beside its one-line meaning.</summary>
    private static void RenderImpactKey(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "flex flex-wrap gap-x-5 gap-y-2 text-sm text-text-muted");
        // The key always shows all four impacts, in Impacts order, whether or not any action uses
        // them.
        foreach (var impact in Impacts)
        {
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "inline-flex items-center gap-1.5");
            RenderBadge(builder, impact);
            // The spaces keep the badge and the text after it from running together when the
            // content wraps inline.
            builder.AddContent(24, " ");
            builder.AddContent(25, ImpactDescription(impact));
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>Every action of a group, in the catalogue's order.</summary>
    private static void RenderSection(RenderTreeBuilder builder, MenuSection section)
    {
        builder.OpenElement(30, "ul");
        builder.AddAttribute(31, "class", "space-y-4 text-sm");
        // An empty group still renders its card, with an empty list.
        foreach (var action in section.Actions)
        {
            RenderAction(builder, section, action);
        }
        builder.CloseElement();
    }

    /// <summary>One action: its label, impact, briefing, command, warning and the group's own alternatives.</summary>
    private static void RenderAction(RenderTreeBuilder builder, MenuSection section, MenuAction action)
    {
        // Without a briefing the action still shows its label and command, with no badge,
        // description, cost or warning.
        var briefing = ActionBriefings.For(action.Id);

        builder.OpenElement(40, "li");

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "flex flex-wrap items-baseline gap-x-2 gap-y-1");
        builder.OpenElement(43, "span");
        builder.AddAttribute(44, "class", "font-medium");
        builder.AddContent(45, action.Label);
        builder.CloseElement();
        // The label renders first, so the badge and description follow it on the same wrapping
        // line.
        if (briefing is not null)
        {
            RenderBadge(builder, briefing.Impact);
            builder.AddContent(46, " ");
            builder.OpenElement(47, "span");
            builder.AddAttribute(48, "class", "text-text-muted");
            builder.AddContent(49, briefing.WhatItDoes);
            builder.CloseElement();
            // The cost is optional. It only shows when the briefing supplies one.
            if (briefing.Cost != null)
            {
                builder.OpenElement(50, "span");
                builder.AddAttribute(51, "class", "text-xs text-text-muted");
                // The cost goes in parentheses after the description, so a cost of "minutes" reads
                // as "(minutes)".
                builder.AddContent(52, $"({briefing.Cost})");
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "mt-1.5");
        // The command renders whether or not a briefing exists, because the command comes from the
        // action itself.
        RenderCommandChip(builder, action);
        builder.CloseElement();

        // The null-conditional covers both a missing briefing and a briefing with no warning.
        if (briefing?.Warning != null)
        {
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "mt-1.5 text-xs text-warning");
            // The warning sits below the command, in the warning colour, so it is read before the
            // command is copied.
            builder.AddContent(57, briefing.Warning);
            builder.CloseElement();
        }

        // The choices depend only on the group, so the same list is repeated under every action in
        // that group.
        var choices = LeafChoicesFor(section.Id);
        if (choices != null)
        {
            builder.OpenElement(58, "ul");
            builder.AddAttribute(59, "class", "mt-2 space-y-1.5 border-l border-border-muted pl-4");
            foreach (var choice in choices)
            {
                builder.OpenElement(60, "li");
                builder.AddAttribute(61, "class", "flex flex-wrap items-center gap-2");
                builder.OpenElement(62, "span");
                builder.AddAttribute(63, "class", "text-text-muted");
                builder.AddContent(64, choice.Label);
                builder.CloseElement();
                // Same spacing as in the severity key, between the choice label and its chip.
                builder.AddContent(65, " ");
                RenderCommandChip(builder, choice);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // This closes the list item opened for the action, after any nested choice list.
        builder.CloseElement();
    }

    /// <summary>A small badge carrying an impact's short key.</summary>
    private static void RenderBadge(RenderTreeBuilder builder, ActionImpact impact)
    {
        // An impact outside the known four gets an empty badge text with the neutral variant, not
        // an exception.
        var (text, variant) = ImpactBadge(impact);
        builder.OpenComponent<Badge>(70);
        // The badge size is left at the enum's default value rather than named.
        builder.AddComponentParameter(71, "Size", default(BadgeSize));
        builder.AddComponentParameter(72, "Variant", variant);
        builder.AddComponentParameter(73, "ChildContent", (RenderFragment)(content => content.AddContent(74, text)));
        builder.CloseComponent();
    }

    /// <summary>The copyable command for an action.</summary>
    private static void RenderCommandChip(RenderTreeBuilder builder, MenuAction action)
    {
        // Group actions and leaf choices both go through here, so every command shown is built by
        // Command.
        builder.OpenComponent<CommandChip>(80);
        builder.AddComponentParameter(81, "Command", Command(action));
        builder.CloseComponent();
    }

    /// <summary>
    /// The menu's own alternatives for a group, where it has some, fanned out under each command in it:
    /// the backup and after-image kinds under backups and recovery, the structure choices under storage,
    /// and the credentials, users, profiles and setup choices under setup and access. <c>null</c>
    /// everywhere else, so presentation never invents a menu the catalogue does not have.
    /// </summary>
    private static IReadOnlyList<MenuAction>? LeafChoicesFor(string sectionId) => sectionId switch
    {
        "backups-recovery" =>
            [.. MenuCatalog.BackupChoices, .. MenuCatalog.AfterImageChoices],
        "storage" => MenuCatalog.StructureChoices,
        "setup-access" => [.. MenuCatalog.CredsChoices, .. MenuCatalog.UserChoices, .. MenuCatalog.ProfileChoices, .. MenuCatalog.SetupChoices],
        _ => null
    };

    /// <summary>
    /// The command line for an action: the tool, its command and, where it has one, its sub-command.
    /// </summary>
    private static string Command(MenuAction action) =>
        string.IsNullOrEmpty(action.Sub) ? $"dalrofen-dba {action.Command}" : $"dalrofen-dba {action.Command} {action.Sub}";

    /// <summary>
    /// The badge variant a step's impact is filed under: readable in light and dark themes alike.
    /// </summary>
    private static (string Text, BadgeVariant Variant) ImpactBadge(ActionImpact impact) => impact switch
    {
        ActionImpact.ReadOnly => ("nothing changes", BadgeVariant.Neutral),
        ActionImpact.SafeWhileWorking => ("safe while people work", BadgeVariant.Success),
        ActionImpact.Disruptive => ("disconnects users", BadgeVariant.Warning),
        ActionImpact.Destructive => ("cannot be undone", BadgeVariant.Error),
        _ => (string.Empty, BadgeVariant.Neutral)
    };

    /// <summary>The one-line meaning of each impact, shown beside its badge so the short key does not have to unpack itself.</summary>
    private static string ImpactDescription(ActionImpact impact) => impact switch
    {
        ActionImpact.ReadOnly => "reads only; run it whenever.",
        ActionImpact.SafeWhileWorking => "changes something, but nobody is disconnected.",
        ActionImpact.Disruptive => "people are disconnected, or cannot work until it finishes.",
        ActionImpact.Destructive => "overwrites or deletes data that cannot be got back.",
        _ => string.Empty
    };

    /// <summary>The sections the catalogue declares, resolved in <see cref="SectionOrder"/>.</summary>
    private static IReadOnlyList<MenuSection> Sections =>
        [.. SectionOrder.Select(id => MenuCatalog.Sections.First(s => s.Id == id))];
}
