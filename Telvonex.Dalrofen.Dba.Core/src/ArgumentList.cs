namespace Telvonex.Dalrofen.Dba.Core;

/// <summary>
/// Reading flags out of a command's arguments.
///
/// <para>Every flag is read the same way everywhere: both <c>--name=value</c>
/// and <c>--name value</c> work.</para>
///
/// <para>These helpers only read argument lists. They never start a process,
/// open a file, or touch a database — they are safe to call from tests.</para>
/// </summary>
public static class ArgumentList
{
    /// <summary>
    /// The first argument that is not a flag, or <c>null</c>.
    ///
    /// <para>A positional argument can follow a flag that names its value, in
    /// which case that value is not a positional and must be skipped.</para>
    /// </summary>
    public static string? FirstPositional(string[] args, params string[] valueFlags)
    {
        // Flag names compare case-insensitively, so "--Target" skips a value just as "--target"
        // does.
        var takesValue = new HashSet<string>(valueFlags, StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            if (a.StartsWith('-'))
            {
                // "--name value" consumes the next argument; "--name=value" does not.
                if (!a.Contains('=') && takesValue.Contains(a) && i + 1 < args.Length
                    && !args[i + 1].StartsWith('-'))
                {
                    i++;
                }
                continue;
            }
            // A lone "-" also starts with '-', so it is read as a flag and never returned as a
            // positional.
            return a;
        }
        return null;
    }

    /// <summary>
    /// <paramref name="args"/> with the named flag removed, in either form.
    /// The value is never mistaken for an argument.
    /// </summary>
    public static string[] StripFlag(string[] args, string longName, string? shortName = null)
    {
        var kept = new List<string>(args.Length);
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            // Names here compare exactly, with case, unlike the value flags in FirstPositional.
            if (a == longName || (shortName is not null && a == shortName))
            {
                // The next argument is dropped only when it does not start with '-'. For ["--db",
                // "--force"] only "--db" goes and "--force" stays.
                if (i + 1 < args.Length && !args[i + 1].StartsWith('-')) i++;
                continue;
            }
            // The "=" keeps "--dbname=x" from being removed when the flag is "--db".
            if (a.StartsWith(longName + "="))
            {
                continue;
            }
            if (shortName is not null && a.StartsWith(shortName + "="))
            {
                continue;
            }
            kept.Add(a);
        }
        return kept.ToArray();
    }
}
