/*
 * Feeds the storage tab with a watch list rebuilt from the snapshot's health on every parameter
 * update, and with per-area rows that count each area's extents and its fixed ones.
 */
namespace Telvonex.Dalrofen.Dba.Web.Components;

using System;
using Telvonex.Axiom.Components.Feedback;
using Telvonex.Axiom.Components.Layout;
using Telvonex.Dalrofen.Dba.Core;
using Telvonex.Dalrofen.Dba.Core.Models;
using Telvonex.Dalrofen.Dba.Infrastructure;
using Telvonex.Dalrofen.Dba.Infrastructure.Structure;
using Microsoft.AspNetCore.Components;
using System.Collections.Generic;
using System.Linq;

public partial class StorageTab : ComponentBase
{
    /// <summary>
    /// OnParametersSet reads Snapshot.Health directly, so a null snapshot throws there.
    /// </summary>
    [Parameter][EditorRequired] public DashboardSnapshot Snapshot { get; set; } = null!;

    private IReadOnlyList<ExtentWatchItem> _watch = Array.Empty<ExtentWatchItem>();

    /// <summary>
    /// Runs on every parameter update, so the watch list always follows the latest snapshot.
    /// </summary>
    protected override void OnParametersSet()
        => _watch = DashboardRollups.BuildExtentWatchList(Snapshot.Health);

    /// <summary>Group a database's extents by area so each area shows its own file count.</summary>
    private static IEnumerable<AreaRow> Areas(StructureStatus st)
        => st.Extents.GroupBy(e => e.AreaName ?? TypeLabel(e.Type))
                     .Select(g => new AreaRow(g.Key, g.Count(), g.Count(e => e.IsFixed)));

    /// <summary>
    /// Fallback group key when AreaName is null, so unnamed extents of one type share a row;
    /// BeforeImage gives "Before-image", unlisted types their enum name.
    /// </summary>
    private static string TypeLabel(ExtentType type)
        => type switch { ExtentType.Data => "Data", ExtentType.BeforeImage => "Before-image", _ => type.ToString() };

    /// <summary>
    /// Files counts all extents in the group and Fixed only those with IsFixed, so Fixed never
    /// exceeds Files.
    /// </summary>
    private sealed record AreaRow(string Name, int Files, int Fixed);
}
