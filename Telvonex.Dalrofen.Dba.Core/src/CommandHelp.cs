namespace Telvonex.Dalrofen.Dba.Core;

/// <summary>One flag on a command's help block. <c>Flags</c> is the display form — <c>--name | -N &lt;value&gt;</c>.</summary>
public sealed record HelpOption(string Flags, string Description);

/// <summary>
/// One row of the help catalog — a command, with enough structure for both the
/// help block the command prints and the table the overview lists.
/// </summary>
public sealed record CommandHelpEntry(
    string Path,
    string Summary,
    string Usage,
    bool HasMutation = false,
    IReadOnlyList<HelpOption>? Options = null,
    IReadOnlyList<string>? Notes = null,
    IReadOnlyList<string>? Aliases = null)
{
    /// <summary>The words the path is made of, split on spaces.</summary>
    public IReadOnlyList<string> Words => Path.Split(' ');
}
