/*
 * Draws a read-only system overview on the console with Spectre.Console from data already gathered
 * in a DashboardSnapshot or HomeStatus. Render prints a header rule, then either an error panel
 * that ends the screen or five sections in a fixed order: brokers, storage, backups, after-imaging
 * and volumes, followed by an optional key legend. RenderVerdict prints a separate coloured banner
 * with one line per concern. The password hint and the storage section share PasswordPath, which
 * uses the menu path of the credentials command when the menu catalog knows it and a literal
 * command otherwise.
 */
using System;
using System.Linq;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Menu;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Infrastructure.Structure;
using Spectre.Console;
using Spectre.Console.Rendering;

namespace Telvonex.Dalrofen.Dba.Cli.Commands;

/// <summary>
/// Renders one <see cref="DashboardSnapshot"/> as a Spectre screen: broker status, a bar chart
/// of fixed-length storage areas with any extent to add, per-database backup freshness,
/// after-imaging state and the disk volumes — plus the key legend when <c>showKeys</c> is set.
/// </summary>
internal static class DashboardView
{
    /// <summary>
    /// The green/yellow/red verdict banner built from <see cref="HomeStatus.Headline"/> and its concerns.
    /// </summary>
    public static void RenderVerdict(HomeStatus status, bool showPaths = false)
    {
        // Red ✗ wins over yellow ⚠ whenever the status is not all well and HasProblem is set, so a
        // mix of warnings and problems shows as red; green ✓ appears only when AllWell is true.
        var (glyph, color) = !status.AllWell
            ? (status.HasProblem ? "✗" : "⚠", status.HasProblem ? "red" : "yellow")
            : ("✓", "green");
        // Headline and summaries go through Markup.Escape because Spectre would read square
        // brackets in them as style tags.
        AnsiConsole.MarkupLine($"[{color} bold]{glyph}  {Markup.Escape(status.Headline)}[/]");
        // A green banner can still rest on skipped checks, so the password hint is added exactly
        // in that case and never under a yellow or red banner.
        if (status.AllWell && status.PartiallyChecked)
        {
            AnsiConsole.MarkupLine("      [grey]" + PasswordHint() + "[/]");
        }
        foreach (SystemConcern issue in status.Concerns)
        {
            var mark = issue.Level == ConcernLevel.Problem ? "[red]✗[/]" : "[yellow]⚠[/]";
            // The route suffix appears only when paths are requested and the catalog returns a
            // path for the concern's action id; a null path leaves the line without an arrow.
            var path = showPaths ? MenuCatalog.PathFor(issue.ActionId) : null;
            var route = path is null ? "" : "  [grey]→ " + Markup.Escape(path) + "[/]";
            AnsiConsole.MarkupLine($"  {mark} {Markup.Escape(issue.Summary)}{route}");
        }
        AnsiConsole.WriteLine();
    }

    /// <summary>The "some checks were skipped" line — the path to the credentials command.</summary>
    internal static string PasswordHint() =>
        "Some checks need a stored password — " + PasswordPath() + ".";

    /// <summary>The credentials command's home-menu path, for the hint above.</summary>
    private static string PasswordPath() => MenuCatalog.PathFor("creds") ?? "run 'creds set'";

    /// <summary>
    /// Renders the whole dashboard; groupCount only shapes the key legend and has no effect when
    /// showKeys is false.
    /// </summary>
    public static void Render(DashboardSnapshot snap, bool showKeys, int groupCount = 0)
    {
        AnsiConsole.Write(new Rule($"[bold cyan]System overview[/] — {Markup.Escape(snap.Host)} · {snap.TakenLocal:yyyy-MM-dd HH:mm:ss}")
            .RuleStyle("grey"));

        // A snapshot with an error skips every section, and with keys on it offers only Q.
        if (snap.Error is not null)
        {
            AnsiConsole.Write(new Panel($"[red]{Markup.Escape(snap.Error)}[/]")
                .Header("Cannot build overview").BorderColor(Color.Red));
            if (showKeys)
            {
                AnsiConsole.MarkupLine("[grey]Q quit[/]");
            }
            return;
        }

        RenderBrokers(snap);
        RenderStorage(snap, showKeys);
        RenderBackups(snap);
        RenderAfterImaging(snap);
        RenderVolumes(snap);

        if (showKeys)
        {
            // For example, 0 or a negative count gives no hint, 1 gives "1 opens the group", and
            // 12 gives "1–8 open a group" because the range is capped at 8.
            var groupKeyHint = groupCount switch
            {
                <= 0 => "",
                1 => "[white]1[/] opens the group · ",
                _ => $"[white]1–{Math.Min(groupCount, 8)}[/] open a group · "
            };
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[grey]Keys: " + groupKeyHint +
                                   "[white]H[/] live metrics · [white]R[/] refresh · [white]Q[/] back to the menu[/]");
        }
    }

    private static void RenderBrokers(DashboardSnapshot snap)
    {
        var total = snap.Ports.Count;
        // With no ports both counts are zero, so the heading reads 0/0 and the chart has two empty
        // items.
        var listening = snap.Ports.Count(p => p.IsOpen);
        AnsiConsole.MarkupLine($"[bold]Brokers[/]  {listening}/{total} listening");
        AnsiConsole.Write(new BreakdownChart()
            .Width(60)
            .AddItem("Up", Math.Max(listening, 0), Color.Green)
            .AddItem("Down", Math.Max(total - listening, 0), Color.Red));
        foreach (var down in snap.Ports.Where(p => !p.IsOpen))
        {
            AnsiConsole.MarkupLine($"  [red]● {down.DatabaseName.ToUpper()} {down.BrokerType} :{down.Port} down[/] [grey]— dalrofen-dba start[/]");
        }
    }

    private static void RenderStorage(DashboardSnapshot snap, bool showKeys)
    {
        AnsiConsole.MarkupLine("[bold]Storage areas[/]");
        // With no database's health read, this section asks for a stored password. The wording depends on
        // whether interactive keys are showing: press H there, re-run with --live otherwise.
        if (!snap.Health.Any(h => h.Reachable))
        {
            AnsiConsole.MarkupLine(showKeys
                ? "  [grey]Live metrics need a stored password — " + PasswordPath() + ". Then press H.[/]"
                : "  [grey]Live metrics need a stored password — " + PasswordPath() + ". Then re-run with --live.[/]");
            return;
        }

        // The watch list is built from all health entries on its own, so the table below can name
        // areas that the eight-bar chart leaves out.
        var attention = DashboardRollups.BuildExtentWatchList(snap.Health);
        // Only areas that cannot grow are charted, flattened across databases, sorted by percent
        // used from highest down and cut to the top eight; each label is database/area.
        var fixedAreas = snap.Health
            .SelectMany(h => h.Areas.Where(a => !a.CanGrow).Select(a => (Database: h.DatabaseName, Area: a)))
            .OrderByDescending(x => x.Area.PercentUsed)
            .Take(8)
            .ToList();
        if (fixedAreas.Count == 0)
        {
            AnsiConsole.MarkupLine("  [green]No fixed-length areas reported.[/]");
        }
        else
        {
            // A maximum of 100 puts every bar on the same percent scale whatever the largest value
            // is.
            var chart = new BarChart().Width(60).WithMaxValue(100).ShowValues();
            foreach (var (db, area) in fixedAreas)
            {
                // Critical is tested before warning, so an area flagged as both turns red.
                var color = area.IsCritical ? Color.Red : area.IsWarning ? Color.Yellow : Color.Green;
                chart.AddItem(db + "/" + area.Name, area.PercentUsed, color);
            }
            AnsiConsole.Write(chart);
        }

        if (attention.Count == 0)
        {
            AnsiConsole.MarkupLine("  [green]✓ No area needs an extent.[/]");
            // Returning here means the extent table is drawn only when at least one area needs
            // attention.
            return;
        }

        var table = new Table()
            .AddColumn("Level").AddColumn("Database / area").AddColumn("Used").AddColumn("Fix");
        foreach (var item in attention)
        {
            table.AddRow(
                item.Critical ? "[red]CRITICAL[/]" : "[yellow]watch[/]",
                item.Database + " / " + Markup.Escape(item.Area),
                $"{item.PercentUsed:0.0}%",
                "[cyan]dalrofen-dba " + Markup.Escape(item.Command) + "[/]");
        }
        AnsiConsole.Write(table);
    }

    private static void RenderBackups(DashboardSnapshot snap)
    {
        AnsiConsole.MarkupLine("[bold]Backups[/]");
        var table = new Table().AddColumn("Database").AddColumn("Newest").AddColumn("Age").AddColumn("Size");
        foreach (var fr in snap.Backups)
        {
            if (!fr.Found)
            {
                table.AddRow(fr.Database, "[red]none found[/]", "[red]—[/]", "[red]—[/]");
                continue;
            }
            // AgeDays is measured against the current UTC time and may be null when the backup
            // time is not known.
            var age = fr.AgeDays(DateTime.UtcNow);
            // For example, an age of 0.5 days reads "12h ago", 3.4 days reads "3d ago", and null
            // fails the pattern and the HasValue test and reads "(age unknown)".
            var ageText = age is < 1 ? $"{age.Value * 24.0:0}h ago"
                : age.HasValue ? $"{age.Value:0}d ago"
                : "(age unknown)";
            // The lifted comparison is false for a null age, so an unknown age is never marked
            // stale; 8 days against a limit of 7 is.
            var stale = age > snap.BackupStaleAfterDays;
            // A missing newest timestamp shows "(unknown)"; otherwise it is converted from UTC to
            // local time.
            table.AddRow(
                fr.Database,
                fr.NewestUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "(unknown)",
                stale ? $"[yellow]{ageText} — older than {snap.BackupStaleAfterDays}d retention[/]" : ageText,
                CommandHelpers.FormatBytes(fr.Bytes));
        }
        AnsiConsole.Write(table);

        // Only unhealthy structures are listed, and one database can print both the missing-extent
        // line and the off-path line.
        foreach (var structure in snap.Structures.Where(s => !s.IsHealthy))
        {
            if (structure.MissingExtents.Count > 0)
            {
                AnsiConsole.MarkupLine($"  [red]✗ {structure.DatabaseName}: {structure.MissingExtents.Count} missing extent(s)[/] [grey](structure status)[/]");
            }
            if (structure.OffPathDirectories.Count > 0)
            {
                AnsiConsole.MarkupLine($"  [yellow]⚠ " + structure.DatabaseName + ": extents outside the data path[/] [grey](structure status)[/]");
            }
        }
    }

    private static void RenderAfterImaging(DashboardSnapshot snap)
    {
        // With no after-imaging states the section, heading included, is left out.
        if (snap.AiStates.Count == 0)
        {
            return;
        }
        AnsiConsole.MarkupLine("[bold]After-imaging[/]");
        foreach (var state in snap.AiStates)
        {
            // Each state gets one line and the branches are tried in order, so an unreachable or
            // disabled database never reaches the extent checks, and a critical state hides the
            // low one.
            if (!state.Reachable)
            {
                AnsiConsole.MarkupLine($"  [grey]{state.DatabaseName}: unreadable ({Markup.Escape(state.Error ?? "unknown")})[/]");
            }
            else if (!state.Enabled)
            {
                AnsiConsole.MarkupLine($"  [grey]{state.DatabaseName}: off — recovery limited to the last backup[/]");
            }
            else if (state.IsCritical)
            {
                AnsiConsole.MarkupLine($"  [red]✗ {state.DatabaseName}: NO empty extent left — the database stops at the next switch[/] [grey](ai switch + ai archive)[/]");
            }
            else if (state.IsLow)
            {
                AnsiConsole.MarkupLine($"  [yellow]⚠ {state.DatabaseName}: 1 empty extent left[/] [grey](ai archive)[/]");
            }
            else
            {
                AnsiConsole.MarkupLine($"  [green]● {state.DatabaseName}: on ({state.EmptyCount} empty)[/]");
            }
        }
    }

    private static void RenderVolumes(DashboardSnapshot snap)
    {
        // The volumes section is left out entirely when no volumes were gathered.
        if (snap.Volumes.Count == 0)
        {
            return;
        }
        AnsiConsole.MarkupLine("[bold]Volumes[/]");
        foreach (var vol in snap.Volumes)
        {
            // The path is escaped because it is external text placed inside markup; the sizes come
            // from FormatBytes and the percent is rounded to a whole number.
            AnsiConsole.MarkupLine($"  {Markup.Escape(vol.Path)}  {CommandHelpers.FormatBytes(vol.FreeBytes)} free of {CommandHelpers.FormatBytes(vol.TotalBytes)} ({vol.PercentFree:0}% free)");
        }
    }
}
