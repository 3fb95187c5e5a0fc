namespace Telvonex.Dalrofen.Dba.Infrastructure.Processes;

/// <summary>Who holds a database, as <c>proutil &lt;db&gt; -C holder</c> reports it.</summary>
public enum DbHolderState
{
    /// <summary>Nobody has the database open (proutil exit 0).</summary>
    NoHolder,
    /// <summary>Open in single-user mode or by a utility (proutil exit 14).</summary>
    SingleUser,
    /// <summary>Served by a multi-user broker (proutil exit 16).</summary>
    MultiUser,
    /// <summary>The probe could not tell.</summary>
    Unknown,
}

/// <summary>
/// The outcome of one holder probe: the state, proutil's exit code and its message.
/// <see cref="ToolAvailable"/> is false when the probe could not run at all.
/// </summary>
public sealed record DbHolderProbe(DbHolderState State, int? ExitCode, string? Detail)
{
    /// <summary>False when proutil is missing or the database is unknown — no evidence either way.</summary>
    public bool ToolAvailable { get; init; } = true;

    /// <summary>Classifies proutil's own exit codes: 0 nobody, 14 single-user/utility, 16 multi-user broker.</summary>
    public static DbHolderProbe FromExitCode(int exitCode, string? detail) => exitCode switch
    {
        0 => new DbHolderProbe(DbHolderState.NoHolder, exitCode, detail),
        14 => new DbHolderProbe(DbHolderState.SingleUser, exitCode, detail),
        16 => new DbHolderProbe(DbHolderState.MultiUser, exitCode, detail),
        _ => new DbHolderProbe(DbHolderState.Unknown, exitCode, detail),
    };

    /// <summary>A short phrase for messages, e.g. "held by a multi-user broker (exit 16): …".</summary>
    public string Describe()
    {
        var what = State switch
        {
            DbHolderState.NoHolder => "not in use",
            DbHolderState.SingleUser => "held in single-user mode",
            DbHolderState.MultiUser => "held by a multi-user broker",
            _ => "holder unknown",
        };
        if (ExitCode is { } code) what += $" (exit {code})";
        return string.IsNullOrWhiteSpace(Detail) ? what : what + ": " + Detail;
    }
}
