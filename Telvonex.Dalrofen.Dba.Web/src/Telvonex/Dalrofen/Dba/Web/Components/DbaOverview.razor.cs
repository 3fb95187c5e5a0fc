/*
 * Loads a dashboard snapshot after the page first renders, keeps it in one field, and turns
 * per-database facts into small colored badges for table cells. RefreshAsync raises the loading
 * flag, runs the capture on a thread-pool task, and clears the flag even if the capture throws.
 * Each static badge helper takes a snapshot and a database name, matches rows by name ignoring
 * case, and picks a label and a badge variant. DatabaseNames builds the row set from port,
 * structure and backup names, so a name seen only in AI states gets no row.
 */
using System.Runtime.Versioning;
using Telvonex.Axiom.Components.Feedback;
using Telvonex.Axiom.Components.Layout;
using Telvonex.Axiom.Components.Primitives;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure;
using Telvonex.Dalrofen.Dba.Infrastructure.Processes;
using Telvonex.Dalrofen.Dba.Infrastructure.Structure;
using Microsoft.AspNetCore.Components;

namespace Telvonex.Dalrofen.Dba.Web.Components;

/// <summary>
/// Databases overview: the snapshot captured by <see cref="DalrofenDbaDashboardService"/>, a verdict
/// listing the concerns to act on, and tabs for overview, backups, storage and operations.
/// </summary>
[SupportedOSPlatform("windows")]
[Route(Route)]
public partial class DbaOverview
{
    public const string Route = "/admin/dba";
    private const double LowDiskPercent = 10;

    [Inject] private DalrofenDbaDashboardService Dashboard { get; set; } = null!;

    private DbaDashboardCapture? _capture;
    private bool _loading;
    private int _activeTab;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The capture starts only after the first render, so the page appears before the data
        // arrives. The explicit StateHasChanged repaints with the result, because the capture
        // finishes inside OnAfterRenderAsync.
        if (firstRender)
        {
            await RefreshAsync();
            StateHasChanged();
        }
    }

    private async Task RefreshAsync(bool includeLive = false)
    {
        _loading = true;
        // This shows the loading state before the awaited capture begins.
        StateHasChanged();
        // includeLive is passed straight to CaptureAsync, and the first load uses the default of
        // false. If the capture throws, _capture keeps its previous value and the exception
        // propagates after _loading is reset.
        try { _capture = await Task.Run(() => Dashboard.CaptureAsync(includeLive)); }
        finally { _loading = false; }
    }

    /// <summary>
    /// Problems map to Error and other concerns to Warning. When all is well, Info marks a partial
    /// check and Success a full one.
    /// </summary>
    private static Telvonex.Axiom.Components.Feedback.Alert.AlertVariant VerdictVariant(HomeStatus s) =>
        !s.AllWell
            ? (s.HasProblem
                ? Telvonex.Axiom.Components.Feedback.Alert.AlertVariant.Error
                : Telvonex.Axiom.Components.Feedback.Alert.AlertVariant.Warning)
            : (s.PartiallyChecked
                ? Telvonex.Axiom.Components.Feedback.Alert.AlertVariant.Info
                : Telvonex.Axiom.Components.Feedback.Alert.AlertVariant.Success);

    /// <summary>
    /// Distinct ignores case, so "Sales" and "SALES" give one row. It keeps the first spelling
    /// seen, and port names come first.
    /// </summary>
    private static IEnumerable<string> DatabaseNames(DashboardSnapshot s) =>
        s.Ports.Select(p => p.DatabaseName)
            .Concat(s.Structures.Select(x => x.DatabaseName))
            .Concat(s.Backups.Select(b => b.Database))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    // ── Per-database cell fragments ──

    private static RenderFragment Pill(string text, Telvonex.Axiom.Components.Layout.Badge.BadgeVariant variant) =>
        builder =>
        {
            // The fixed sequence numbers 0 to 3 let Blazor's diffing match frames across renders.
            // The child fragment has its own numbering, which starts again at 0.
            builder.OpenComponent<Telvonex.Axiom.Components.Layout.Badge>(0);
            builder.AddAttribute(1, "Size", Telvonex.Axiom.Components.Layout.Badge.BadgeSize.Small);
            builder.AddAttribute(2, "Variant", variant);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(bc => bc.AddContent(0, text)));
            builder.CloseComponent();
        };

    private static RenderFragment RunningBadge(DashboardSnapshot s, string db)
    {
        // Only the FourGL broker counts as primary, so a database that has only other brokers
        // shows "unknown".
        var primary = s.Ports.FirstOrDefault(p =>
            string.Equals(p.DatabaseName, db, StringComparison.OrdinalIgnoreCase)
            && p.BrokerType == BrokerType.FourGL);
        if (primary is null) return Pill("unknown", Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Default);
        return primary.IsOpen
            ? Pill("yes · " + primary.Port, Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Success)
            : Pill("stopped", Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Error);
    }

    private static RenderFragment StructureBadge(DashboardSnapshot s, string db)
    {
        var st = s.Structures.FirstOrDefault(x => string.Equals(x.DatabaseName, db, StringComparison.OrdinalIgnoreCase));
        if (st is null) return Pill("—", Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Default);
        // A missing .st file is reported before any extent check is made.
        if (!st.StExists) return Pill("no .st file", Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Error);
        return st.MissingExtents.Count == 0
            ? Pill("OK · " + DbaFormat.Bytes(st.TotalBytes), Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Success)
            : Pill(st.MissingExtents.Count + " extent(s) missing", Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Error);
    }

    private static RenderFragment AfterImageBadge(DashboardSnapshot s, string db)
    {
        var ai = s.AiStates.FirstOrDefault(x => string.Equals(x.DatabaseName, db, StringComparison.OrdinalIgnoreCase));
        // A missing AI row and a disabled one both read "off".
        if (ai is null || !ai.Enabled) return Pill("off", Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Default);
        // Critical is checked before low, so a state with both flags shows the error badge.
        if (ai.IsCritical) return Pill("no empty extents", Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Error);
        if (ai.IsLow) return Pill("1 empty extent", Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Warning);
        return Pill("on · " + ai.EmptyCount + " empty", Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Success);
    }

    private static RenderFragment BackupBadge(DashboardSnapshot s, string db)
    {
        var f = s.Backups.FirstOrDefault(x => string.Equals(x.Database, db, StringComparison.OrdinalIgnoreCase));
        if (f is null || !f.Found) return Pill("none found", Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Error);
        // A null age becomes double.MaxValue, which always exceeds the threshold, so that backup
        // is marked stale.
        var age = f.AgeDays(DateTime.UtcNow) ?? double.MaxValue;
        // The comparison is strict: with a threshold of 2, an age of exactly 2.0 is not stale.
        var stale = age > s.BackupStaleAfterDays;
        // An age of 0.4 gives "today", and an age of 2.7 floors to "2 day(s) ago".
        var ago = age < 1 ? "today" : Math.Floor(age) + " day(s) ago";
        return Pill(ago, stale ? Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Warning : Telvonex.Axiom.Components.Layout.Badge.BadgeVariant.Success);
    }
}
