using Telvonex.Dalrofen.Dba.Core;

namespace Telvonex.Dalrofen.Dba.Core.Menu;

/// <summary>
/// What running an action can do, in plain terms a person recognises rather than the tool's own
/// preflight vocabulary. An administrator must be able to tell which of these they are choosing.
/// </summary>
public enum ActionImpact
{
    /// <summary>Observes only. Safe any time, including while people are working.</summary>
    ReadOnly,
    /// <summary>Changes something, but does not stop service to the system.</summary>
    SafeWhileWorking,
    /// <summary>Blocks or interrupts normal use of the system while it runs.</summary>
    Disruptive,
    /// <summary>Permanently removes data or a non-recoverable artifact. No undo.</summary>
    Destructive,
}
