namespace Telvonex.Dalrofen.Dba.Web;

using Telvonex.Dalrofen.Dba.Infrastructure;

/// <summary>
/// Needs-attention presentation rules applied to a collected
/// <see cref="HomeStatus"/> before the dashboard renders it.
/// <see cref="HomeStatusBuilder"/> still emits one concern per stopped
/// database; collapsing them is a presentation choice, so it lives here
/// rather than in the pure infrastructure builder.
/// </summary>
public static class ConcernGrouping
{
    // Exact shape produced by HomeStatusBuilder.NotRunning.
    private const string NotRunningSuffix = " is not running";

    /// <summary>
    /// Collapses repeated "database not running" concerns into a single
    /// grouped concern, by first occurrence position, when two or more
    /// databases are down. One database down keeps its exact concern with
    /// its exact Open action.
    /// </summary>
    public static IReadOnlyList<SystemConcern> Group(IReadOnlyList<SystemConcern> concerns)
    {
        // Matching is ordinal on the exact suffix, so any change to the builder's wording or
        // casing silently stops grouping.
        var downs = concerns.Where(c => c.Summary.EndsWith(NotRunningSuffix, StringComparison.Ordinal)).ToList();
        // Zero or one stopped database returns the input list unchanged, keeping the single
        // concern's own wording and action.
        if (downs.Count < 2) return concerns;

        // Strips the suffix to recover each name, e.g. "Sales is not running" becomes "Sales",
        // joined as "Sales, Hr".
        var names = string.Join(", ", downs.Select(c => c.Summary[..^NotRunningSuffix.Length]));
        // The grouped concern borrows the first down concern's level and action, so its button
        // opens that first database.
        var grouped = new SystemConcern(downs[0].Level, $"{downs.Count} databases are not running ({names})", downs[0].ActionId);

        var result = new List<SystemConcern>();
        foreach (var concern in concerns)
        {
            // Non-down concerns keep their order; the grouped entry takes the first down concern's
            // slot and later downs are dropped.
            if (!downs.Contains(concern)) result.Add(concern);
            else if (ReferenceEquals(concern, downs[0])) result.Add(grouped);
        }
        return result;
    }

    /// <summary>
    /// The hero headline for the grouped concern list: a count of the things
    /// that need attention, else the builder's own calm headline.
    /// </summary>
    public static string Headline(HomeStatus status, IReadOnlyList<SystemConcern> grouped)
        => !status.AllWell
            ? grouped.Count != 1
                ? $"{grouped.Count} THINGS NEED ATTENTION"
                : "1 THING NEEDS ATTENTION"
            : status.Headline;
}
