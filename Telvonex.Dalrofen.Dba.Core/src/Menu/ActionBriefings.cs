namespace Telvonex.Dalrofen.Dba.Core.Menu;

/// <summary>
/// What an action will do, who it affects, and how much it costs — shown before anyone
/// presses go, because the difference between "starting the system" (harmless) and
/// "stopping the system for maintenance" (disconnects everyone) must be unmistakable.
/// </summary>
public sealed record ActionBriefing(
    string ActionId,
    string Title,
    /// <summary>What it does, in plain English. No jargon, no command names.</summary>
    string WhatItDoes,
    ActionImpact Impact,
    /// <summary>Roughly how long it takes, or what it costs — e.g. disk space, or time.</summary>
    string? Cost = null,
    /// <summary>Something the person should know before continuing.</summary>
    string? Warning = null)
{
    /// <summary>
    /// True when default "yes" is safe. Anything risky defaults to "no", so a nervous key
    /// press cannot disconnect people or lose work.
    /// </summary>
    public bool DefaultYes => Warning is null && Impact <= ActionImpact.SafeWhileWorking;
}

/// <summary>
/// Single source for the text shown before each maintenance action; the entry's Impact and Warning
/// together decide whether the confirmation defaults to yes.
/// </summary>
public static class ActionBriefings
{
    /// <summary>
    /// A briefing for an action. Instance actions such as "start-primary" are not listed
    /// individually — the action itself is the same whichever database it is aimed at.
    /// </summary>
    public static ActionBriefing? For(string actionId)
    {
        // Null or empty ids have no briefing; callers must handle null anyway for unknown actions.
        if (string.IsNullOrEmpty(actionId)) return null;

        // Exact match first, then the part before a hyphen, so "start-primary" resolves.
        var exact = All.FirstOrDefault(b => b.ActionId == actionId);
        // Exact match is tried first so ids that contain a hyphen, such as "ai-enable" or
        // "schema-update", get their own entry rather than their prefix's.
        if (exact is not null) return exact;

        // Only the first hyphen counts: "start-primary-2" falls back to "start". A leading hyphen
        // (dash == 0) gives no fallback, since the prefix would be empty.
        var dash = actionId.IndexOf('-');
        // If the prefix has no entry either, this yields null rather than a generic briefing.
        if (dash > 0) return All.FirstOrDefault(b => b.ActionId == actionId[..dash]);

        // Ids with no hyphen and no exact match, such as a typo, end here.
        return null;
    }

    /// <summary>Every action that has a briefing, for completeness checks.</summary>
    public static IReadOnlyList<ActionBriefing> Known => All;

    /// <summary>
    /// Order is preserved through Known, and FirstOrDefault returns the first match, so a
    /// duplicated ActionId would hide the later entry. Entries with a Warning, or an impact above
    /// SafeWhileWorking ("stop", "restart", "restore", "users", "ai-enable"), default the
    /// confirmation to no.
    /// </summary>
    private static readonly ActionBriefing[] All =
    [
        new("backup",
            "Back up the databases",
            "Copies every database to the backup folder so it can be restored later.",
            ActionImpact.SafeWhileWorking,
            Cost: "Usually 15–30 minutes. Needs roughly as much free space as the databases themselves."),

        new("start",
            "Start the system",
            "Starts the databases so people can use Dalrofen again.",
            ActionImpact.SafeWhileWorking,
            Cost: "About 2 minutes."),

        new("stop",
            "Stop the system for maintenance",
            "Stops the databases. Dalrofen cannot be used until you start it again.",
            ActionImpact.Disruptive,
            Cost: "Stops in under a minute; starting again takes about 2 minutes.",
            Warning: "Everyone using Dalrofen is disconnected, and any unsaved work is lost."),

        new("restart",
            "Restart the system",
            "Stops the databases and starts them again.",
            ActionImpact.Disruptive,
            Cost: "About 3 minutes in total.",
            Warning: "Everyone using Dalrofen is disconnected while it restarts."),

        new("restore",
            "Restore from a backup",
            "Replaces a database's current contents with the contents of a backup file.",
            ActionImpact.Destructive,
            Cost: "Depends on size — a large database takes several minutes.",
            Warning: "Everything entered since that backup was taken is lost, and cannot be recovered."),

        new("schema-update",
            "Bring the databases up to date",
            "Checks each database against the current Dalrofen update and lists what is missing. "
            + "If you go ahead, it backs up, pauses the Telvonex services, adds what is missing to each "
            + "database in turn, checks the result, and starts everything again.",
            ActionImpact.Disruptive,
            Cost: "A backup first, then about a minute per database that needs changes.",
            Warning: "Everyone using a database is disconnected while it is updated, and payments "
                   + "and syncing pause until it finishes. Choose a quiet time."),

        new("logs",
            "Recent activity",
            "Shows what the databases have been doing, newest first.",
            ActionImpact.ReadOnly),

        new("status",
            "Check the databases",
            "Checks whether each database is running.",
            ActionImpact.ReadOnly),

        new("health",
            "Detailed health check",
            "Reads live measurements from inside each database — how many people are "
            + "connected, how full the storage is.",
            ActionImpact.ReadOnly,
            Cost: "Needs the database password to be stored on this machine."),

        new("doctor",
            "Check receipting is set up",
            "Runs Dalrofen's own read-only checks over the income codes, the balance-type "
            + "update order and the VAT rates, and reports what would stop a payment being "
            + "receipted or declared correctly.",
            ActionImpact.ReadOnly,
            Cost: "Reads every account, so it takes a few minutes on a large council."),

        new("ai",
            "Recovery log",
            "The recovery log records every change, so a restore can go back to the moment "
            + "before a problem rather than to last night's backup.",
            ActionImpact.SafeWhileWorking),

        new("ai-enable",
            "Switch the recovery log on",
            "Starts recording every change, so a restore can go back to the moment before a "
            + "problem rather than to last night's backup.",
            ActionImpact.SafeWhileWorking,
            Cost: "Needs a full backup first, and the databases must be stopped to switch it on.",
            Warning: "This creates an ongoing job. The log fills as people work, and if it "
                   + "is never emptied the databases STOP. Schedule the upkeep before relying on it."),

        new("structure",
            "Storage space",
            "Shows how full each database's storage is, and adds more room where it is running out.",
            ActionImpact.SafeWhileWorking),

        new("schedule",
            "Scheduled jobs",
            "Sets up jobs that run on their own — nightly backups, and the recovery-log upkeep.",
            ActionImpact.SafeWhileWorking),

        new("users",
            "Database accounts",
            "The accounts that may sign in to the databases directly (not Dalrofen logins).",
            ActionImpact.Destructive,
            Warning: "Removing an account can lock out a person or a reporting connection."),

        new("support",
            "Get help from Telvonex",
            "Collects the recent activity, the current state and the settings into one file "
            + "you can email to Telvonex.",
            ActionImpact.ReadOnly,
            Cost: "Takes a few seconds. Passwords are not included."),

        new("creds",
            "Database password",
            "Stores the database password on this machine, encrypted, so scheduled jobs "
            + "and checks can sign in.",
            ActionImpact.SafeWhileWorking),
    ];
}
