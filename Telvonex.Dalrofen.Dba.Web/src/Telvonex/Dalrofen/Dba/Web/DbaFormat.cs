namespace Telvonex.Dalrofen.Dba.Web;

/// <summary>Display formatting shared across dashboard components.</summary>
public static class DbaFormat
{
    /// <summary>A byte count at a friendly scale.</summary>
    public static string Bytes(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / (double)(1L << 30):F1} GB",
        >= 1L << 20 => $"{bytes / (double)(1L << 20):F1} MB",
        _ => $"{bytes / (double)(1L << 10):F0} KB",
    };

    /// <summary>A timestamp's age at a friendly scale.</summary>
    public static string Age(DateTime whenUtc, DateTime nowUtc)
    {
        // Floors whole days, so 23 hours is still "today"; a future timestamp also yields "today".
        var days = (int)Math.Floor((nowUtc - whenUtc).TotalDays);
        return days switch
        {
            <= 0 => "today",
            1 => "yesterday",
            _ => $"{days} days ago",
        };
    }

    /// <summary>A clamped CSS width percentage (0-100).</summary>
    public static string CssPercent(double percent) => Math.Clamp(percent, 0, 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";
}
