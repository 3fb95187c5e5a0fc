/*
 * A developer profile stores connection settings and a user count, and CalculateServerParams
 * passes the count and the secondary-broker flag to ServerCalculator. Calculate adds a reserve for
 * a secondary broker, caps the total at 65, and then sizes broker and server counts from that
 * total. The explanation text follows the branch taken.
 */
namespace Telvonex.Dalrofen.Dba.Core.Models;

public class DevProfile
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public string DbDataPath { get; set; } = string.Empty;
    public int UserCount { get; set; } = 30;
    public bool SecondaryBroker { get; set; } = true;
    public string DbUser { get; set; } = "user";
    public string DbPassword { get; set; } = "";
    public Dictionary<string, int>? PortOverrides { get; set; }
    public List<string> CustomPropath { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime LastUsedAt { get; set; }
    public bool IsActive { get; set; }

    public ServerParams CalculateServerParams() =>
        ServerCalculator.Calculate(UserCount, SecondaryBroker);
}

public class ServerParams
{
    public int TotalProcesses { get; set; }
    public int TotalServers { get; set; }
    public int MaxPerBroker { get; set; }
    public int MaxClientsPerServer { get; set; } = 5;
    public int ServerIncrement { get; set; } = 1;
    public int SecondaryMaxPerBroker { get; set; } = 5;
    public int SecondaryMaxClients { get; set; } = 1;
    public string Explanation { get; set; } = string.Empty;
}

public static class ServerCalculator
{
    public const int MaxTotalUsers = 65;
    public const int IntegrationBuffer = 5;
    public const int NewSiteSecondaryMpb = 5;
    public const int NewSiteSecondaryMa = 3;
    public const int NewSiteSecondaryReserve = 15;
    public const int HistoricSecondaryMpb = 5;
    public const int HistoricSecondaryMa = 1;

    /// <summary>
    /// Calculate broker parameters.
    /// For user_count >= 60: 60 for primary broker, secondaryReserve for secondary broker, total capped at 65.
    /// For other counts: add secondaryReserve only when a secondary broker exists, total never above 65.
    /// </summary>
    public static ServerParams Calculate(int userCount, bool hasSecondary, int secondaryReserve = 5, int secondaryMpb = 5, int secondaryMa = 1)
    {
        // A negative reserve is clamped to 0, so the reserve can never lower the user total.
        secondaryReserve = Math.Max(0, secondaryReserve);
        int secondaryBuffer = hasSecondary ? secondaryReserve : 0;
        // With a secondary broker and reserve 5, 40 users gives 45, while 63 users gives 68, which
        // is capped to 65.
        int totalUsers = Math.Min(userCount + secondaryBuffer, MaxTotalUsers);

        string resultExplanation;
        // From 60 users on, the total is forced to 65 whether or not a secondary exists, and the
        // text describes a 60/reserve split.
        if (userCount >= 60)
        {
            totalUsers = MaxTotalUsers;
            resultExplanation = $"User count ({userCount}) >= 60 → capped at {MaxTotalUsers} with 60/{secondaryReserve} split. " +
                $"Primary: 60 users, Secondary: {secondaryReserve} users for integrations.";
        }
        else
        {
            resultExplanation = hasSecondary
                ? $"User count ({userCount}) + integration buffer ({secondaryReserve}) = {totalUsers}. Secondary broker reserves {secondaryReserve} connections."
                : $"User count ({userCount}) = {totalUsers}. No secondary broker configured.";
        }

        // Both round up, so 45 users gives MaxPerBroker 9 and TotalServers ceil(11.25) = 12.
        var maxPerBroker = (int)Math.Ceiling(totalUsers / 5.0);
        var totalServers = (int)Math.Ceiling(totalUsers / 4.0);
        if (hasSecondary)
        {
            // With a secondary broker, the servers must cover the primary's per-broker share plus
            // at least one secondary server. For 45 users with secondaryMpb 5 that is max(12, 9 +
            // 5) = 14.
            totalServers = Math.Max(totalServers, maxPerBroker + Math.Max(1, secondaryMpb));
        }

        // MaxClientsPerServer and ServerIncrement are fixed here whatever the input.
        return new ServerParams
        {
            TotalProcesses = totalUsers,
            TotalServers = totalServers,
            MaxPerBroker = maxPerBroker,
            MaxClientsPerServer = 5,
            ServerIncrement = 1,
            SecondaryMaxPerBroker = secondaryMpb,
            SecondaryMaxClients = secondaryMa,
            Explanation = resultExplanation,
        };
    }
}
