namespace Telvonex.Dalrofen.Dba.Core;

/// <summary>
/// Reading the verb from the command line of <c>dalrofen-dba backup</c>.
///
/// <para>These helpers only read arguments. They do not start a process, open a
/// file, or touch a database — they are safe to call from tests.</para>
/// </summary>
public static class BackupCommandLine
{
    /// <summary>The verbs the wrapper knows.</summary>
    public static readonly IReadOnlyList<string> KnownVerbs = new[]
    {
        "online", "offline", "verify", "config", "schema",
        "cleanup", "purge",
    };

    /// <summary>
    /// The verb, lower-cased, or <c>null</c> when there are no arguments or the
    /// first argument is a flag.
    /// </summary>
    public static string? Verb(string[] args)
    {
        // A leading flag means no verb, even when a verb follows it.
        if (args.Length == 0 || args[0].StartsWith('-')) return null;
        return args[0].ToLowerInvariant();
    }

    /// <summary>
    /// A null verb counts as known, so an empty command line or one that starts with a flag passes
    /// this check.
    /// </summary>
    public static bool IsKnownVerb(string? verb) =>
        verb is null || KnownVerbs.Contains(verb, StringComparer.OrdinalIgnoreCase);
}
