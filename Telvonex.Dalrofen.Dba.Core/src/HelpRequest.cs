namespace Telvonex.Dalrofen.Dba.Core;

/// <summary>
/// A request for help, recognized from argv. Carries the argv with any option-like token
/// removed, so the router can still find a subject that follows the flag.
/// </summary>
public sealed record HelpRequest(IReadOnlyList<string> Path)
{
    /// <summary>
    /// These are compared case-insensitively, so "--HELP" and "-H" also count.
    /// </summary>
    private static readonly string[] HelpFlags = ["--help", "-h", "-?", "/?"];

    public static bool IsHelpFlag(string token) => HelpFlags.Contains(token, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Recognize a help request. A leading bare "help" is a request whether or not a flag
    /// also appears; otherwise a help flag must itself be among the args.
    /// </summary>
    public static HelpRequest? Detect(IReadOnlyList<string> args)
    {
        // An empty argv is never a help request.
        if (args.Count == 0) return null;

        // Only position 0 counts as the bare word. For example, "db help" has no help word and
        // needs a flag.
        var leadingHelp = args[0].Equals("help", StringComparison.OrdinalIgnoreCase);
        // If "help" leads, the flag scan is skipped.
        if (!leadingHelp && !args.Any(IsHelpFlag)) return null;

        // Drop any token starting with '-' or '/', keep the rest in order as the routing path.
        return new HelpRequest([.. args.Skip(leadingHelp ? 1 : 0).Where(a => !a.StartsWith('-') && !a.StartsWith('/'))]);
    }
}
