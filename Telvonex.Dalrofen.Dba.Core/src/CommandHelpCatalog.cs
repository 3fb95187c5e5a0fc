/*
 * Holds a hand-written catalogue of help entries for the command-line tool. Each entry has a
 * space-separated path, a summary, a usage line, options, notes, aliases and a mutation flag. The
 * catalogue can also turn a list of typed words into the most specific entry that matches them.
 * The shared option objects are created first so the catalogue rows can reuse them, then All is
 * built, and a case-insensitive dictionary keyed by path is built from All on first lookup.
 * Resolve passes the first word through a fixed alias table, then walks down one word at a time,
 * taking either a child with that exact path or a child that lists the word as an alias, and it
 * returns the deepest entry it reached. Subcommands lists the direct children of a path and is
 * also the set of entries Resolve searches for aliases, and every comparison in the file ignores
 * case.
 */
namespace Telvonex.Dalrofen.Dba.Core;

/// <summary>
/// One place that knows what every command does, every flag it takes, every default, every alias
/// and every safety note. Two readers use it: Telvonex CLI's built-in help and the Telvonex DBA application's
/// Operator Assistance page. Keeping the text here is what stops the two from drifting apart.
///
/// Nothing in this file is read by the code path that parses arguments, so adding a flag here does not
/// make it work; and a flag that works must be added here too, or the help lies.
/// </summary>
public static class CommandHelpCatalog
{
    /// <summary>
    /// Keeps the catalogue rows short. The flags argument is only display text such as "--db, -d
    /// &lt;a,b|all&gt;" and nothing here splits or matches it. That is why one option can hold
    /// several spellings, placeholders, or even two flags at once, as "--user / --password" does in
    /// profile add.
    /// </summary>
    private static HelpOption O(string flags, string description) => new(flags, description);

    /// <summary>
    /// Static field initializers run in the order they are written, and the All list below reads
    /// these four shared options while it is being built. If any of them were declared after All,
    /// it would still be null when the entries that use it are created. Because each instance is
    /// shared, changing its wording changes the help of every command that lists it; Db is used by
    /// more than twenty entries.
    /// </summary>
    private static readonly HelpOption Db = O("--db, -d <a,b|all>", "Limit to these databases (default: every configured database).");
    /// <summary>
    /// Every entry in the catalogue that lists Execute is also marked HasMutation, and no
    /// HasMutation entry lacks it. The bare backup group entry lists no options at all. Keep the
    /// two together when adding a command so that both readers show the preview-versus-commit rule
    /// the same way.
    /// </summary>
    private static readonly HelpOption Execute = O("--execute, -x", "Actually do it. Without it the command previews and changes nothing.");
    /// <summary>
    /// Shown on discover databases, backup offline, restore, ai enable, ai archive, structure
    /// extend, schema update and schema apply. In each entry except discover databases it sits
    /// beside Execute. Adding a prompt-driven command means adding it here too, or the help never
    /// mentions the unattended answer.
    /// </summary>
    private static readonly HelpOption Yes = O("--yes, -y", "Answer the confirmation prompt (needed when nobody is at the keyboard).");
    /// <summary>
    /// Listed only by status and health. Other commands that print reports do not advertise a
    /// machine-readable mode.
    /// </summary>
    private static readonly HelpOption Json = O("--json, -j", "Machine-readable output.");

    /// <summary>
    /// This is a const, so its text is compiled into every assembly that references it, and those
    /// assemblies must be rebuilt for an edit to reach them. Within this file it is appended to the
    /// notes of both the schedule group entry and the schedule install entry, which keeps the two
    /// word-for-word identical.
    /// </summary>
    public const string CentralReportingNote =
        "Each scheduled run reports its outcome (success/failure, duration, reason) to Telvonex central monitoring when this machine has an observability token (%ProgramData%\\Telvonex Solutions\\Observability\\observability.json); without one nothing is sent. Interactive runs never report.";

    /// <summary>The aliases of the original PowerShell tool, and the version-flag spellings.</summary>
    private static readonly Dictionary<string, string> CommandAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["start-db"] = "start", ["stop-db"] = "stop", ["restart-db"] = "restart",
        ["backup-db"] = "backup", ["struct"] = "structure", ["afterimage"] = "ai",
        // git and docker accept both spellings; so does Telvonex CLI.
        ["--version"] = "version", ["-v"] = "version",
    };

    /// <summary>
    /// Paths are words separated by single spaces and must be unique ignoring case, because ByPath
    /// is built from them with ToDictionary, which throws on a duplicate key. Resolve reaches a
    /// nested path one word at a time, so every intermediate path needs its own entry; for example
    /// "doctor" must exist for "doctor receipting" to be found. Resolve does not read an entry's
    /// Aliases for the first word; CommandAliases handles that, so the "afterimage" and "struct"
    /// aliases on the ai and structure entries need matching rows in that table. The schedule
    /// install option calls ScheduledJobs.TypeList() once, while the class is being initialized.
    /// </summary>
    public static IReadOnlyList<CommandHelpEntry> All { get; } = new List<CommandHelpEntry>
    {
        new("discover", "Auto-detect the OpenEdge and Dalrofen environment", "discover [databases|scripts]",
            Notes: new[] { "A first run saves what it found to the machine overlay; read-only against the databases." }),
        new("discover databases", "Find *.db files and infer each database's ports and sizing",
            "discover databases [--path <folders>] [--from-script <startall.bat>] [--save]",
            Options: new[] { O("--path, -p <folders>", "Folders to scan (default: the configured data path)."), O("--from-script, -s <startall.bat>", "Read ports from a legacy start script."), O("--save", "Write the new databases to the machine overlay (nothing is written without it)."), Yes }),
        new("discover scripts", "Report whether a legacy start script matches what the tool manages",
            "discover scripts <startall.bat> [--shut <shutall.bat>]",
            Options: new[] { O("<startall.bat>", "The legacy start script to check."), O("--shut <shutall.bat>", "The matching shutdown script.") }),
        new("dashboard", "System overview: brokers, areas, backups, after-imaging, disk",
            "dashboard [--live]", Options: new[] { O("--live", "Add live VST metrics (needs a stored DB credential).") },
            Notes: new[] { "Exits non-zero when action is needed (down primary, missing extents, stale backup)." }),

        new("setup", "Generate and validate config, firewall, ports, ODBC, shortcuts, keygen", "setup <subcommand>"),
        new("setup generate", "Generate the client .pf files and wrapper scripts",
            "setup generate [--output <dir>] [--with-credentials] [--users N] [--primary-type BOTH|4GL|SQL] [--secondary on|off] [--save] [--execute]",
            Options: new[] { O("--output, -o <dir>", "Output directory (default: a staging folder under the tool work dir)."), O("--with-credentials", "Embed the DB password in the .pf (dev only; the default is credential-less)."),
                O("--users, -u N", "Licensed concurrent users driving -n/-Mn/-Mpb/-Ma (default 30, capped at 65)."), O("--primary-type T", "Primary broker -ServerType: BOTH, 4GL or SQL (default 4GL)."),
                O("--secondary on|off", "Secondary SQL broker for integrations (default on; --no-secondary also works)."), O("--secondary-reserve N", "Connections reserved for the secondary broker."),
                O("--secondary-mpb N", "Secondary broker -Mpb."), O("--secondary-ma N", "Secondary broker -Ma (a new host starts at 3; the Dalrofen gRPC bridge needs 3)."),
                O("--save", "Remember the broker flags in the site overlay (needs --execute)."), Execute },
            Notes: new[] { "After a credential change, re-run this and 'setup odbc create'." }, HasMutation: true),
        new("setup wizard", "Guided first-time setup for a new host (interactive)", "setup wizard [--no-elevate]",
            Options: new[] { O("--no-elevate", "Do not ask for Administrator up front; elevated steps fail individually.") },
            Notes: new[] { "Needs a real terminal. Every step previews first and any step can be skipped." }),

        new("setup validate", "Check DLC, Dalrofen root, data paths and port uniqueness", "setup validate"),
        new("setup firewall", "Windows Firewall rules for the broker ports",
            "setup firewall <add|remove|list> [--no-elevate]", Options: new[] { O("--no-elevate", "Fail fast instead of relaunching through UAC."), Execute },
            Notes: new[] { "list is read-only; add and remove need Administrator and auto-elevate." }, HasMutation: true),
        new("setup ports", "Persistent Windows port-exclusion reservation for the broker ports",
            "setup ports <status|reserve|release> [--no-elevate]", Options: new[] { O("--no-elevate", "Fail fast instead of relaunching through UAC."), Execute },
            Notes: new[] { "status is read-only; reserve and release bounce WinNAT, need Administrator and are DB-host only." }, HasMutation: true),
        new("setup odbc", "32-bit System DSNs ({db}SQL) for the SQL brokers",
            "setup odbc <create|test|remove> [--user U] [--password P] [--no-elevate]",
            Options: new[] { O("--user <account>", "DSN account (default sysprogress — only a SQL DBA can log in on 10.2B)."), O("--password <pw>", "Password for that account."), Execute },
            Notes: new[] { "Use another account only after 'users grant-dba' has made it a SQL DBA; otherwise the login hangs and wedges the SQL broker." }, HasMutation: true),
        new("setup config", "Show the effective configuration or every state location", "setup config <show|path>"),
        new("setup shortcuts", "Generate desktop shortcuts (application and DBA launchers)",
            "setup shortcuts [--only app|dba] [--output <dir>] [--icons published|site|shipped] [--execute]",
            Options: new[] { O("--only app|dba", "Emit one set of shortcuts."), O("--output, -o <dir>", "Where to write them."), O("--icons published|site|shipped", "Icon source override."), Execute },
            Notes: new[] { "Run 'setup generate' first — the shortcuts point at its .ini/.pf." }, HasMutation: true),
        new("setup keygen", "Generate and compile the license validation key.p/key.r",
            "setup keygen [--deploy] [--execute]",
            Options: new[] { O("--deploy", "Copy the fresh key.r into setup/ (backing up the existing one)."), O("--keep-source", "With --deploy, copy key.p too."), Execute },
            Notes: new[] { "Refuses when no DB password resolves: the password is baked into key.r." }, HasMutation: true),

        new("config", "View the current configuration", "config show"),
        new("config show", "Print the effective configuration", "config show"),

        new("profile", "Dev/prod profiles (list/add/remove/activate)", "profile <list|add|remove|activate>",
            Notes: new[] { "Profile changes are immediate (no dry-run). An active profile changes what every operation targets." }),
        new("profile list", "List profiles; the active one is marked", "profile list"),
        new("profile add", "Define a profile",
            "profile add --name <n> [--host H] [--users N] [--no-secondary] [--data-path <dir>] [--user U] [--password P]",
            Options: new[] { O("--name, -n <name>", "Profile name."), O("--host <host>", "Broker host (omitted: inherit the machine's)."), O("--users N", "Licensed users."),
                O("--no-secondary", "No secondary SQL broker."), O("--data-path <dir>", "Database folder (omitted: inherit)."), O("--user / --password", "Credentials stored in the profile (plaintext; prefer 'creds set').") }),
        new("profile remove", "Remove a profile", "profile remove --name <n>", Options: new[] { O("--name, -n <name>", "Profile name.") }),
        new("profile activate", "Make a profile the one operations target", "profile activate --name <n>",
            Options: new[] { O("--name, -n <name>", "Profile name.") }, Notes: new[] { "Do not leave a dev profile active on a production box." }),

        new("creds", "DB credential: set/status/clear (DPAPI) and rotate", "creds <set|status|clear|rotate>"),
        new("creds set", "Verify the DB login on every database, then store it encrypted",
            "creds set [--site id] [--user U] [--password P] [--force]",
            Options: new[] { O("--site, -s <id>", "Site-state id."), O("--user, -u <name>", "DB account."), O("--password, -p <pw>", "Take the password from the command line instead of prompting (automation)."),
                O("--force", "Store without proving the login (provisioning before brokers exist).") },
            Notes: new[] { "Writes immediately. A rejected password is refused and nothing is saved." }),
        new("creds status", "Show where the credential resolves from (never the value)", "creds status [--site id]"),
        new("creds clear", "Remove the stored credential", "creds clear [--site id]"),
        new("creds rotate", "Change the DB account password on every database",
            "creds rotate [--db name|all] [--new-password P] [--site id] [--execute]",
            Options: new[] { Db, O("--new-password, --new <pw>", "The new password."), O("--site, -s <id>", "Site-state id."), Execute },
            Notes: new[] { "Live mutation: after it, re-run 'setup generate' and 'setup odbc create' and update the gRPC service and Sync Engine, or they lock out.",
                "Rehearse on one database first (--db arc)." }, HasMutation: true),

        new("users", "DB accounts (_User): list/add/grant-dba/revoke-dba/remove",
            "users <list|add|grant-dba|revoke-dba|remove>",
            Notes: new[] { "ODBC clients need a SQL DBA: any other account hangs at SQL login and wedges the SQL broker." }),
        new("users list", "List accounts per database (read-only)", "users list [--db name|all]",
            Options: new[] { Db }),
        new("users add", "Create an account and verify a 4GL login as it",
            "users add --user U --password P [--name N] [--sql-dba] [--db name|all] [--execute]",
            Options: new[] { O("--user, -u <name>", "Account name."), O("--password, -p <pw>", "Its password."), O("--name, -n <text>", "Display name."),
                O("--sql-dba", "Also grant SQL DBA (required for ODBC)."), Db, Execute }, HasMutation: true),
        new("users grant-dba", "Grant SQL DBA and verify an ODBC login",
            "users grant-dba --user U [--dba-user U] [--dba-password P] [--db name|all] [--execute]",
            Options: new[] { O("--user, -u <name>", "Account to grant."), O("--dba-user <name>", "Existing DBA to run the grant as (default sysprogress)."),
                O("--dba-password <pw>", "That DBA's password."), Db, Execute }, HasMutation: true),
        new("users revoke-dba", "Revoke SQL DBA", "users revoke-dba --user U [--db name|all] [--execute]",
            Options: new[] { O("--user, -u <name>", "Account."), Db, Execute }, HasMutation: true),
        new("users remove", "Delete an account", "users remove --user U [--db name|all] [--execute]",
            Options: new[] { O("--user, -u <name>", "Account."), Db, Execute },
            Notes: new[] { "Refuses the account the tool itself uses and the last remaining record." }, HasMutation: true),

        new("start", "Start the database brokers (4GL + SQL)", "start [db|all] [--execute]",
            Options: new[] { O("[db|all]", "One database or all (default all)."), Execute },
            Notes: new[] { "Skips brokers already running; DB host only. Refuses while a maintenance window is open (--force overrides)." }, HasMutation: true),
        new("stop", "Stop the database brokers gracefully", "stop [db|all] [--execute]",
            Options: new[] { O("[db|all]", "One database or all (default all)."), Execute },
            Notes: new[] { "Disconnects everyone working in those databases. DB host only." }, HasMutation: true),
        new("restart", "Stop then start the databases", "restart [db|all] [--execute]",
            Options: new[] { O("[db|all]", "One database or all (default all)."), Execute },
            Notes: new[] { "Brief downtime for the targeted databases. DB host only." }, HasMutation: true),
        new("status", "Check broker port health (12 ports, read-only)", "status [--json]", Options: new[] { Json }),
        new("logs", "Tail a broker .lg log file", "logs <db>", Options: new[] { O("<db>", "Database whose log to show (last 50 lines).") }),
        new("health", "Live database metrics from the VSTs (users, buffer hit, locks, areas)",
            "health [--db name|all] [--json]", Options: new[] { Db, Json },
            Notes: new[] { "Authenticates: needs a stored DB credential ('creds set')." }),
        new("doctor", "Read-only site diagnostics", "doctor receipting [<diagnostic>] [--param v] [--out <dir>]"),
        new("doctor receipting", "Prove lump-sum allocation and VAT are set up for receipting",
            "doctor receipting [<diagnostic>] [--param v] [--out <dir>]",
            Options: new[] { O("<diagnostic>", "Run one named diagnostic (default: all that need no parameter)."), O("--param <value>", "Parameter for a single diagnostic."), O("--out <dir>", "Where to write the report.") }),
        new("maintenance", "Leased whole-cluster maintenance window", "maintenance <start|end|renew|status|abort|watchdog>",
            Notes: new[] { "The lease is expiry-based: work longer than --max-duration must 'maintenance renew'." }),
        new("maintenance start", "Back up, stop services and every database, take the window",
            "maintenance start [--services a,b] [--reason <text>] [--max-duration <minutes>] [--skip-backup] [--execute]",
            Options: new[] { O("--services a,b", "Windows services to stop first."), O("--reason <text>", "Recorded in the marker."), O("--max-duration <minutes>", "Lease length."),
                O("--skip-backup", "Do not take the opening backup."), Execute },
            Notes: new[] { "DB host only. A failed backup stops the start before anything is stopped.", "Finish with 'maintenance end', or the databases stay down." },
            HasMutation: true),
        new("maintenance end", "Start the databases and the services the window stopped, then clear the window",
            "maintenance end [--execute]", Options: new[] { Execute }, Aliases: new[] { "finish" },
            Notes: new[] { "Clears the marker only when everything came back." }, HasMutation: true),
        new("maintenance renew", "Extend the lease while long work continues",
            "maintenance renew [--max-duration <minutes>] [--execute]",
            Options: new[] { O("--max-duration <minutes>", "New lease length."), Execute }, HasMutation: true),
        new("maintenance status", "Window marker, holder state and service state (read-only)", "maintenance status"),
        new("maintenance abort", "Close the window deliberately leaving the databases down",
            "maintenance abort [--execute]", Options: new[] { Execute }, Aliases: new[] { "cancel" },
            Notes: new[] { "Recorded in the event log. Start the databases with 'start --execute'." }, HasMutation: true),
        new("maintenance watchdog", "Scheduled check: report an expired window (never restarts anything)", "maintenance watchdog",
            Notes: new[] { "Exits non-zero for an expired window. Schedule with 'schedule install --type maintenance-watchdog'." }),

        new("backup", "Database backup (online/offline) and related actions",
            "backup [online|offline|verify|config|schema|cleanup] [--db x] [--execute]",
            Notes: new[] { "A bare 'backup' uses the configured default type." }),
        new("backup online", "probkup online while the databases stay up (recommended)",
            "backup online [--db a,b] [--execute]", Options: new[] { Db, O("--no-space-check", "Skip the free-space check."), Execute }, HasMutation: true),
        new("backup offline", "Cold backup: stop, copy extents, restart",
            "backup offline [--db a,b] [--execute] [--yes]", Options: new[] { Db, Yes, Execute },
            Notes: new[] { "Downtime for the duration of the copy; prefer 'backup online'." }, HasMutation: true),
        new("backup verify", "Prove a backup can be restored (prorest -vf)",
            "backup verify [--db a,b] [--file <bkp>] [--latest] [--output <dir>]",
            Options: new[] { Db, O("--file, -f <bkp>", "Verify this backup file."), O("--latest, -l", "Verify the newest backup per database (default without --file)."),
                O("--output, -o <dir>", "Folder to look in (default: the backup path)."), O("--force", "Run even with brokers up (every database then reports inconclusive).") },
            Notes: new[] { "prorest cannot verify against a running database: stop the brokers first (a maintenance window), or it refuses.",
                "A refusal exits non-zero and writes an Error to the Application event log." }),
        new("backup config", "Zip the Dalrofen configuration files", "backup config [--execute]", Options: new[] { Execute }, HasMutation: true),
        new("backup schema", "Dump the live schema to .df", "backup schema [--db a,b] [--per-table] [--execute]",
            Options: new[] { Db, O("--per-table, --split", "One .df per table."), Execute },
            Notes: new[] { "Needs the DB password." }, HasMutation: true),
        new("backup cleanup", "Delete backups past the retention policy", "backup cleanup [--execute]",
            Options: new[] { Execute }, Aliases: new[] { "purge" }, Notes: new[] { "Deletes files; the preview lists what would go." }, HasMutation: true),

        new("restore", "Restore one database from a backup, or all from one folder",
            "restore <db> --file <bkp> [--execute] [--yes]  |  restore --all --from <dir> [...]",
            Options: new[] { O("<db>", "Database to restore."), O("--file, -f <bkp>", "Backup file (or a folder for a cold copy)."),
                O("--all, -a", "Restore every database from one backup folder."), O("--from <dir>", "With --all: the backup folder."),
                O("--db, -d a,b", "With --all: limit to these databases."), O("--max-spread <hours>", "With --all: largest allowed age gap between the chosen backups."),
                O("--allow-missing / --allow-mixed", "With --all: proceed past an incomplete or mixed-age set."),
                O("--confirm-host <name>", "Required unattended: name this machine."), O("--skip-backup-check", "Bypass the 'backup < 24h old' precondition."), Yes, Execute },
            Notes: new[] { "DESTRUCTIVE: overwrites the live database and takes it down for the duration. Confirm the host and the file first." }, HasMutation: true),

        new("ai", "After-imaging for point-in-time recovery", "ai <status|enable|switch|archive>",
            Aliases: new[] { "afterimage" },
            Notes: new[] { "Without after-imaging a restore can only go back to the last full backup.",
                "Enabling it is an ongoing commitment: extents fill, and when none is empty the database STOPS. Schedule both 'ai-switch' and 'ai-archive'." }),
        new("ai status", "Show after-imaging state and the empty extents remaining", "ai status [--db a,b]", Options: new[] { Db },
            Aliases: new[] { "list" }),
        new("ai enable", "Add AI extents and begin after-imaging",
            "ai enable [--db a,b] [--extents N] [--size blocks] [--dir <dir>] [--execute] [--yes]",
            Options: new[] { Db, O("--extents, -e N", "Extents to add (default 4)."), O("--size, -s <blocks>", "Extent size in blocks (default 8192)."),
                O("--dir <dir>", "Where the extents live."), Yes, Execute },
            Notes: new[] { "Needs a full backup first. Afterwards schedule the switch-and-archive cycle or the database halts." },
            Aliases: new[] { "begin" }, HasMutation: true),
        new("ai switch", "Switch to the next extent (rfutil aimage new)", "ai switch [--db a,b] [--execute]",
            Options: new[] { Db, Execute }, Aliases: new[] { "new" }, HasMutation: true),
        new("ai archive", "Copy full extents to a destination and mark them empty",
            "ai archive [--db a,b] [--to <dir>] [--execute] [--yes]",
            Options: new[] { Db, O("--to, -t <dir>", "Archive destination (default: backup path\\ai)."), Yes, Execute }, HasMutation: true),

        new("structure", "Storage areas and extents", "structure <status|capture|extend|repair|relocate>",
            Aliases: new[] { "struct" },
            Notes: new[] { "A database grows only by gaining extents; fixed-length areas that fill halt the database." }),
        new("structure status", "Parse each .st and flag missing or misplaced extents (read-only)",
            "structure status [--db a,b]", Options: new[] { Db }),
        new("structure capture", "Snapshot the current .st files", "structure capture [--execute]",
            Options: new[] { Execute }, HasMutation: true),
        new("structure extend", "Add an extent to a storage area",
            "structure extend <db> [--area <name>] [--size <blocks>|--variable] [--to <dir>] [--online] [--execute]",
            Options: new[] { O("<db>", "One database at a time, never all."), O("--area, -a <name>", "Storage area."), O("--size, -s <blocks>", "Extent size (default: what the area already uses)."),
                O("--variable, --var", "Variable-length extent."), O("--to, -t <dir>", "Directory for the new extent."),
                O("--online", "prostrct addonline; the database must be running (otherwise brokers must be stopped)."), Yes, Execute }, HasMutation: true),
        new("structure repair", "Restore the snapshot .st and run prostrct repair",
            "structure repair [--db a,b] [--execute]", Options: new[] { Db, Execute },
            Notes: new[] { "Refuses unless every broker is stopped." }, HasMutation: true),
        new("structure relocate", "Rewrite .st extent paths for a new location",
            "structure relocate --to <dir> [--db a,b] [--execute]",
            Options: new[] { O("--to, -t <dir>", "New location."), Db, Execute },
            Notes: new[] { "Does not move the files. Brokers must be stopped; update the config and startall.bat afterwards." }, HasMutation: true),

        new("schema", "Schema versioning: update (everyday), compare/status, and expert steps",
            "schema <update|compare|status|migrate|apply|absorb|manifest|record|init>",
            Notes: new[] { "'schema update' is the everyday command; the rest are the steps it runs for you." }),
        new("schema update", "Bring the databases up to the reference: preview, then --execute",
            "schema update [db|all] [--db a,b] [--services a,b|none] [--disconnect] [--if-requested] [--execute] [--yes]",
            Options: new[] { O("[db|all]", "One database or all (default all)."), Db,
                O("--services a,b|none", "Windows services to stop (default: Telvonex Sync, DalrofenSync, Mtume, the gRPC bridge)."),
                O("--disconnect", "Disconnect sessions inside a transaction (their work is rolled back)."),
                O("--if-requested", "Act only on an 'Update tonight' request from the bridge's Schema page."), Yes, Execute },
            Notes: new[] { "The preview reads the live schema and changes nothing; it refuses when a difference is manual (type change, smaller EXTENT).",
                "--execute: backup, maintenance window, stop services, offline load, re-check, stamp revision, start services, close window. DB host only, elevated." },
            HasMutation: true),
        new("schema compare", "Compare the reference with the live database (read-only)",
            "schema compare [source] [--live] [--db a,b]",
            Options: new[] { O("[source]", "Reference schema name/version (default: the built-in reference)."), O("--live, -l", "Extract the live schema (needs the DB password); otherwise static .df files."), Db },
            Notes: new[] { "'Apply (safe to add) = 0' is the only reliable 'up to date' signal. A Method of 'singleuser-ro' means a possibly stale read." }),
        new("schema status", "Local bookkeeping plus the schema stamped in each database", "schema status",
            Notes: new[] { "Needs the DB password for the in-database column." }),
        new("schema migrate", "Generate migration artifacts (apply.df, warnings.txt)", "schema migrate [version] [--live] [--db a,b] [--execute]",
            Options: new[] { O("[version]", "Reference version."), O("--live, -l", "Diff against the live schema."), Db, Execute },
            Notes: new[] { "Writes only under the tool work dir; nothing touches a database until 'schema apply'." }, HasMutation: true),
        new("schema apply", "Load apply.df into the database(s)",
            "schema apply [db] [--version v] [--refresh] [--force] [--offline [--disconnect] [--skip-backup]] [--execute] [--yes]",
            Options: new[] { O("[db]", "Database (or all)."), O("--version, -v <v>", "Reference version."),
                O("--refresh", "Re-diff against the live schema and regenerate apply.df first."),
                O("--force", "Re-apply an apply.df that was already applied."),
                O("--offline", "Close the database and load single-user (the online load waits on a schema lock that never comes in a working council)."),
                O("--disconnect", "With --offline: roll back sessions inside a transaction."),
                O("--skip-backup", "With --offline: skip the extra backup (right only inside a maintenance window)."), Yes, Execute },
            Notes: new[] { "Confirm with 'schema compare --live' afterwards: load_df exits 0 even when it rejects every object." }, HasMutation: true),
        new("schema absorb", "Fold a donor schema into the reference (consolidation)",
            "schema absorb <file.df|dir> [--db a,b] [--version v] [--target <dir>] [--execute]",
            Options: new[] { O("<file.df|dir>", "Donor; a directory is read as <database>.df per database."), Db, O("--version, -v <v>", "Reference version."),
                O("--target, -t <dir>", "A PS-Dalrofen-V2 checkout (or its db/schema) to write into."), Execute },
            Notes: new[] { "Edits the reference, not a database: preview first. Refuses type conflicts; never absorbs DROP/RENAME INDEX." }, HasMutation: true),
        new("schema manifest", "Refresh manifest.json after hand-editing a reference .df",
            "schema manifest [--version v] [--target <dir>] [--execute]",
            Options: new[] { O("--version, -v <v>", "Reference version."), O("--target, -t <dir>", "PS-Dalrofen-V2 checkout."), Execute }, HasMutation: true),
        new("schema record", "Record an applied version by hand (host and in-database stamp)",
            "schema record <db> --version v [--execute]",
            Options: new[] { O("<db>", "Database."), O("--version, -v <v>", "Version to record."), Execute },
            Notes: new[] { "Needs the DB login. The fix for an offline load that landed but could not stamp." }, HasMutation: true),
        new("schema init", "Write the SchemaVersion tracking-table .df", "schema init [--execute]",
            Options: new[] { Execute }, Notes: new[] { "Rarely needed: 'schema apply' and 'schema update' create the table on first use." }, HasMutation: true),

        new("schedule", "Windows Task Scheduler jobs (install/list/remove)", "schedule <install|list|remove>",
            Notes: new[] { "install and remove need Administrator and auto-elevate; tasks run as SYSTEM.", CentralReportingNote }),
        new("schedule install", "Register a scheduled job",
            "schedule install --type <job> [--name N] [--at HH:mm] [--days MON,..] [--schedule daily|hourly|weekly|monthly] [--execute]",
            Options: new[] { O("--type, -t <job>", "Job: " + ScheduledJobs.TypeList() + "."), O("--name, -n <name>", "Task name (defaults from the type)."),
                O("--at, -a <HH:mm>", "Start time (default 02:00)."), O("--days, -d <list>", "Days (default every day)."), O("--schedule, -s <kind>", "daily, hourly, weekly or monthly."),
                O("--output, -o <dir>", "Backup target (a network path is refused for SYSTEM)."), O("--to <dir>", "ai-archive destination."),
                O("--run-as <account> --password <pw>", "Run as an account instead of SYSTEM (for a share target)."),
                O("--force", "Override the after-imaging and stored-credential guards."), Execute },
            Aliases: new[] { "add" },
            Notes: new[] { "ai-switch and ai-archive are a pair: install both, or the database still stops.", CentralReportingNote,
                "Tasks installed by older builds report too (recognised by their command line); reinstalling adds the explicit --scheduled-job marker." },
            HasMutation: true),
        new("schedule list", "List the scheduled jobs with last run and result", "schedule list"),
        new("schedule remove", "Remove a scheduled job (or every Dalrofen DBA job)", "schedule remove [--name N] [--execute]",
            Options: new[] { O("--name, -n <name>", "Task to remove. Without it, EVERY Dalrofen DBA task is removed."), Execute },
            Aliases: new[] { "delete" }, HasMutation: true),
        new("support", "Collect logs and status into one zip to send Telvonex (no passwords)", "support [--output <dir>]",
            Options: new[] { O("--output, -o <dir>", "Where to write the zip (default beside the backups).") },
            Notes: new[] { "Read-only; secrets are redacted and credentials.dat is never included." }),

        new("completion", "Emit a shell completion script", "completion <bash|pwsh>"),
        new("version", "Print the tool version", "version"),
    };

    /// <summary>
    /// Built on the first call to Resolve rather than during type initialization, then cached by
    /// Lazy for every later call; in its default mode Lazy also builds the dictionary only once
    /// when several threads ask at the same time. Keys ignore case, so "AI Status" and "ai status"
    /// find the same entry. A duplicate path makes that first Resolve throw instead of silently
    /// choosing one of the entries.
    /// </summary>
    private static readonly Lazy<Dictionary<string, CommandHelpEntry>> ByPath = new(
        () => All.ToDictionary(e => e.Path, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Resolves a command by its words, following aliases and longest spelling. "creds rotate" resolves
    /// to the rotate entry, "structure extend s0" to structure extend, "ai list" to ai status.
    /// </summary>
    public static CommandHelpEntry? Resolve(IReadOnlyList<string> words)
    {
        // An empty word list, such as a bare invocation with no command, resolves to nothing
        // rather than to some default entry. The caller decides what to show in that case.
        if (words.Count == 0)
        {
            return null;
        }

        // Only the first word is looked up in CommandAliases. So "struct" becomes "structure",
        // "backup-db" becomes "backup", and both "--version" and "-v" become "version". Words
        // after the first are never looked up in this table; deeper aliases come only from the
        // entries' own Aliases lists further down.
        var head = CommandAliases.TryGetValue(words[0], out var canonical) ? canonical : words[0];
        // A first word that is neither a command path nor a row in the alias table ends the lookup
        // with null, whatever words follow it. For example, "finish" on its own finds nothing,
        // even though it is an alias of maintenance end, because that alias is only honoured under
        // "maintenance".
        if (!ByPath.Value.TryGetValue(head, out var entry))
        {
            return null;
        }

        // path holds the prefix matched so far and i is the index of the next unread word. entry
        // always holds the deepest match, starting with the top-level command just found. Together
        // they let the loop stop at any point and still return a sensible result.
        var path = head;
        var i = 1;
        // Greedy descent: each pass consumes one word if it names a direct child of path, either
        // exactly or through an alias, and the loop stops at the first word that does neither.
        // Words left after that, such as a database name or a flag, are never read. So "structure
        // extend s0 --online" stops after "extend" and returns the structure extend entry, and
        // "creds rotate" ends with i at 2 on the rotate entry.
        while (i < words.Count)
        {
            // Exact child paths are tried before aliases. If a word is both one child's name and
            // another child's alias, it resolves to the child with that name.
            var candidate = $"{path} {words[i]}";
            if (ByPath.Value.TryGetValue(candidate, out var deeper))
            {
                entry = deeper;
                // After an exact match, path keeps the casing the user typed, for example "Setup
                // Firewall". That does no harm, because ByPath and Subcommands both compare
                // without regard to case.
                path = candidate;
                i++;
                // Skips the alias search for this word, since an exact child already matched.
                continue;
            }

            // A subcommand alias (ai + list -> ai status) applies at any level.
            var alias = Subcommands(path).FirstOrDefault(c =>
                c.Aliases is not null && c.Aliases.Contains(words[i], StringComparer.OrdinalIgnoreCase));
            // Subcommands returns only the direct children of path. An alias is therefore honoured
            // exactly one level below its parent and nowhere else, which is why "list" means ai
            // status under "ai" but nothing at the top level. If two children claim the same
            // alias, the one that comes first in catalogue order wins.
            if (alias is null)
            {
                // The word is neither a child nor a child's alias, so it and every word after it
                // are treated as arguments and the entry reached so far is kept. This is also what
                // happens for a subcommand that is misspelled.
                break;
            }

            entry = alias;
            // path is taken from the matched entry, not from the typed word, so the next level
            // builds its candidates from the canonical name. Trace for "ai list": the head is ai,
            // "ai list" is not a path, the ai status child lists "list" as an alias, path becomes
            // "ai status", and i becomes 2. The loop then ends and returns ai status.
            path = alias.Path;
            i++;
        }

        // Never null at this point, because the lookup of the first word already succeeded. The
        // result is the deepest entry reached before the words ran out or stopped matching.
        return entry;
    }

    /// <summary>
    /// Direct children only: an entry counts when its path begins with the given path followed by a
    /// space and its Words list has exactly one more item than the given path has space-separated
    /// words. So Subcommands("ai") yields the status, enable, switch and archive entries, and
    /// nothing two levels down. Results keep catalogue order, are a new list on every call, and are
    /// empty for an unknown path or for "". An empty path gives " " as the prefix, and no path
    /// starts with a space.
    /// </summary>
    public static IReadOnlyList<CommandHelpEntry> Subcommands(string path) => All
        .Where(e => e.Path.StartsWith(path + " ", StringComparison.OrdinalIgnoreCase) &&
                    e.Words.Count == path.Split(' ').Length + 1)
        .ToList();
}
