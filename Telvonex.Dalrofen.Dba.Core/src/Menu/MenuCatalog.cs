using Telvonex.Dalrofen.Dba.Core;

namespace Telvonex.Dalrofen.Dba.Core.Menu;

/// <summary>
/// One option in a menu: what the person reads first, and the exact command it runs.
/// </summary>
/// <param name="Id">Stable key shortcuts and the hub point at.</param>
/// <param name="Label">The plain-English line shown in a menu.</param>
/// <param name="Command">The plumbing command this option actually runs — never a second path
/// into the same operation.</param>
/// <param name="Sub">Optional sub-command appended to Command.</param>
public sealed record MenuAction(string Id, string Label, string Command, string? Sub = null);

/// <param name="Id">Stable key.</param>
/// <param name="Label">The heading a person sees, in plain English.</param>
/// <param name="Actions">The options under it, most-used first.</param>
public sealed record MenuSection(string Id, string Label, IReadOnlyList<MenuAction> Actions);

/// <summary>
/// The menu tree. These are the same commands the tool offers, grouped the way a person thinks about
/// them. They are not new operations and exist only to stop an administrator memorising a
/// catalogue of verbs to get anything done.
///
/// Ids are fixed: shortcuts and the hub point at them, so renaming an id breaks someone else's setup.
/// </summary>
public static class MenuCatalog
{
    /// <summary>
    /// Section ids are the keys shortcuts and the hub use, so their text must not change; the
    /// labels beside them can.
    /// </summary>
    public const string Overview = "overview";
    public const string Databases = "databases";
    public const string BackupsRecovery = "backups-recovery";
    public const string Maintenance = "maintenance";
    public const string Storage = "storage";
    public const string Schema = "schema";
    public const string ScheduledJobs = "scheduled-jobs";
    public const string SetupAccess = "setup-access";
    public const string HelpDiagnostics = "help-diagnostics";
    public const string Advanced = "advanced";

    /// <summary>
    /// Overview sits outside Sections, so Find and PathFor never return it; callers reach it
    /// through this field.
    /// </summary>
    public static readonly MenuAction OverviewAction =
        new(Overview, "System overview — is anything wrong?", "dashboard");

    /// <summary>
    /// Order here is the order a person sees the areas, and within each area the first action is
    /// the most used.
    /// </summary>
    public static IReadOnlyList<MenuSection> Sections { get; } =
    [
        new(
            Databases,
            "Databases — check, start, stop, activity",
            [
                new MenuAction("status", "Check which databases are running", "status"),
                new MenuAction("health", "Detailed health check (needs password)", "health"),
                new MenuAction("logs", "Recent activity", "logs"),
                new MenuAction("start", "Start the system", "start"),
                new MenuAction("stop", "Stop the system for maintenance", "stop"),
                new MenuAction("restart", "Restart the system", "restart"),
            ]),

        new(
            BackupsRecovery,
            "Backups & recovery — back up, restore, recovery log",
            [
                new MenuAction("backup", "Back up the databases", "backup"),
                new MenuAction("restore", "Restore from a backup", "restore"),
                new MenuAction("ai", "Recovery log — roll back to a moment, not a night (after-imaging)", "ai", Sub: "status"),
            ]),

        new(
            Maintenance,
            "Maintenance window — stop everything, work, start again",
            [
                new MenuAction("window-status", "Is a maintenance window open?", "maintenance", Sub: "status"),
                new MenuAction("window-start", "Open a window — back up, stop services and databases", "maintenance", Sub: "start"),
                new MenuAction("window-end", "Close the window — start databases and services", "maintenance", Sub: "end"),
                new MenuAction("window-abort", "Abort the window and leave the databases down", "maintenance", Sub: "abort"),
            ]),

        new(
            Storage,
            "Storage — how full, adding room, repair",
            [
                new MenuAction("structure", "Storage space — how full, and adding room", "structure", Sub: "status"),
            ]),

        new(
            Schema,
            "Dalrofen updates — apply and check database updates (schema)",
            [
                new MenuAction("schema-update", "Bring the databases up to date — check, then update", "schema", Sub: "update"),
                new MenuAction("schema-compare", "Compare this site against the reference", "schema", Sub: "compare"),
                new MenuAction("schema-status", "Which update this site is on", "schema", Sub: "status"),
            ]),

        new(
            ScheduledJobs,
            "Scheduled jobs — nightly backups and upkeep",
            [
                new MenuAction("schedule", "Set up and check the nightly jobs", "schedule", Sub: "list"),
            ]),

        new(
            SetupAccess,
            "Setup & access — first-time setup, settings, passwords, connections",
            [
                new MenuAction("setup-wizard", "First-time setup — step by step", "setup", Sub: "wizard"),
                new MenuAction("discover", "Find the Dalrofen and OpenEdge folders", "discover"),
                new MenuAction("setup", "Settings — shortcuts, ports, reporting connections", "setup", Sub: "validate"),
                new MenuAction("config", "Show the current settings", "config", Sub: "show"),
                new MenuAction("profile", "Sites — switch between configured sites", "profile"),
                new MenuAction("creds", "Database password — store or check it", "creds", Sub: "status"),
                new MenuAction("users", "Database accounts — who may sign in directly", "users"),
            ]),

        new(
            HelpDiagnostics,
            "Help & diagnostics — receipting check, collect details for Veltrane",
            [
                new MenuAction("doctor", "Check receipting is set up (allocation, income codes, VAT)", "doctor", Sub: "receipting"),
                new MenuAction("support", "Collect details for Veltrane to look at", "support"),
            ]),

        new(
            Advanced,
            "Advanced — rarely needed, Veltrane engineers",
            [
                new MenuAction("completion", "Shell completion script", "completion"),
                new MenuAction("version", "Tool version", "version"),

                // The schema workflow steps, for when a step fails part-way and someone must
                // carry on by hand. Kept here rather than at the top level: the ordinary path is the
                // single 'schema update'.
                new MenuAction("schema-migrate", "Prepare an update without loading it (schema migrate)", "schema", Sub: "migrate"),
                new MenuAction("schema-apply", "Load a prepared update step by step (schema apply)", "schema", Sub: "apply"),
                new MenuAction("schema-init", "Set up update tracking by hand (schema init)", "schema", Sub: "init"),
                new MenuAction("schema-absorb", "Merge a donor database into the reference (schema absorb)", "schema", Sub: "absorb"),
                new MenuAction("schema-manifest", "Refresh the reference manifest after a hand edit (schema manifest)", "schema", Sub: "manifest"),
                new MenuAction("schema-record", "Mark an update as applied by hand (schema record)", "schema", Sub: "record"),
            ]),
    ];

    /// Finds an action anywhere in the tree by its stable id, or null.
    public static MenuAction? Find(string id) =>
        Sections.SelectMany(s => s.Actions).FirstOrDefault(a => a.Id == id);

    /// <summary>Choices inside the backup area. Restore is here, not promoted, because a recovery
    /// decision must not be one item away from the top of the menu.</summary>
    public static readonly IReadOnlyList<MenuAction> BackupChoices =
    [
        new("online", "Normal backup — safe while people are working", "backup", Sub: "online"),
        new("offline", "Cold backup — stops the databases first", "backup", Sub: "offline"),
        new("verify", "Check a backup can actually be restored", "backup", Sub: "verify"),
        new("config", "Back up the settings files only", "backup", Sub: "config"),
        new("schema", "Export the database design (schema)", "backup", Sub: "schema"),
        new("cleanup", "Delete backups past the retention policy", "backup", Sub: "cleanup"),
    ];

    /// <summary>Recovery-log (after-imaging) choices, framed for the end user.</summary>
    public static readonly IReadOnlyList<MenuAction> AfterImageChoices =
    [
        new("status", "Check the recovery log and spare slots", "ai", Sub: "status"),
        new("switch", "Move to the next slot", "ai", Sub: "switch"),
        new("archive", "Copy full slots away and free them", "ai", Sub: "archive"),
        new("enable", "Switch the recovery log on", "ai", Sub: "enable"),
    ];

    /// <summary>Storage-area choices — how full things are, adding room, repair, relocate.</summary>
    public static readonly IReadOnlyList<MenuAction> StructureChoices =
    [
        new("status", "Check storage — missing or moved files", "structure", Sub: "status"),
        new("capture", "Save a snapshot of the current layout", "structure", Sub: "capture"),
        new("extend", "Add room so a database can keep growing", "structure", Sub: "extend"),
        new("repair", "Repair the layout from the saved snapshot", "structure", Sub: "repair"),
        new("relocate", "Move a database to another folder", "structure", Sub: "relocate"),
    ];

    /// <summary>
    /// Every choice here runs "creds" with its own sub-command; the ids only need to be unique
    /// within this list, not across the tree.
    /// </summary>
    public static readonly IReadOnlyList<MenuAction> CredsChoices =
    [
        new("status", "Where the password is read from", "creds", Sub: "status"),
        new("set", "Store the database password on this machine", "creds", Sub: "set"),
        new("rotate", "Change the database password (preview first)", "creds", Sub: "rotate"),
        new("clear", "Forget the stored password", "creds", Sub: "clear"),
    ];

    /// <summary>
    /// The ids repeat the sub-command text, so a shortcut that names "grant-dba" and the command it
    /// runs stay the same word.
    /// </summary>
    public static readonly IReadOnlyList<MenuAction> UserChoices =
    [
        new("list", "List the accounts", "users", Sub: "list"),
        new("add", "Add an account (preview first)", "users", Sub: "add"),
        new("grant-dba", "Allow an account to run reports (preview first)", "users", Sub: "grant-dba"),
        new("revoke-dba", "Stop an account running reports (preview first)", "users", Sub: "revoke-dba"),
        new("remove", "Remove an account (preview first)", "users", Sub: "remove"),
    ];

    /// <summary>
    /// Like the other choice lists, these are not in Sections, so Find and PathFor do not see them.
    /// </summary>
    public static readonly IReadOnlyList<MenuAction> ProfileChoices =
    [
        new("list", "List the configured sites", "profile", Sub: "list"),
        new("activate", "Switch to another site", "profile", Sub: "activate"),
    ];

    /// <summary>
    /// Some Sub values hold two words, such as "ports status"; whatever appends Sub to Command must
    /// pass both words on rather than treat Sub as one argument.
    /// </summary>
    public static readonly IReadOnlyList<MenuAction> SetupChoices =
    [
        new("generate", "Write the Dalrofen configuration files", "setup", Sub: "generate"),
        new("validate", "Check the settings make sense", "setup", Sub: "validate"),
        new("shortcuts", "Desktop shortcuts for Dalrofen and this tool", "setup", Sub: "shortcuts"),
        new("ports", "Network ports the databases listen on", "setup", Sub: "ports status"),
        new("firewall", "Windows Firewall rules", "setup", Sub: "firewall list"),
        new("odbc", "Excel and reporting connections (ODBC)", "setup", Sub: "odbc test"),
        new("keygen", "Dalrofen licence key", "setup", Sub: "keygen"),
    ];

    /// <summary>
    /// Short, plain-English breadcrumb for a command: the area, then the option. Null when the id
    /// is empty or not in the menu tree.
    /// </summary>
    public static string? PathFor(string actionId)
    {
        // Guards the lookup so an empty id gives null straight away rather than matching an action
        // whose id is empty.
        if (string.IsNullOrEmpty(actionId)) return null;
        // Sections are searched in order and the first match wins, so a duplicate id in a later
        // section would never get a breadcrumb.
        foreach (var section in Sections)
        {
            // Ids are compared exactly, with case and spaces significant: "Status" does not find
            // "status".
            var action = section.Actions.FirstOrDefault(a => a.Id == actionId);
            // Only the top-level Sections are searched; an id that appears only in a choice list
            // such as BackupChoices gives null.
            if (action is not null)
            {
                // "Databases — check, start, stop, activity" is for the menu; a screen heading
                // keeps only the area.
                return section.Label.Split('—')[0].Trim() + " → " + action.Label;
            }
        }
        // Reached for any id not in Sections, including ones from the choice lists.
        return null;
    }
}
