using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace Telvonex.Dalrofen.Dba.Web.Components;

// A CLI command shown on the page, with the same copy button the Scheduling
// tab uses. On a server the command has to run in a console — ProgramData is
// protected — so the page generates it; this puts it where the operator can
// take it rather than making them type it in.
//
// Axiom's Alert and Badge were considered and left alone: neither offers a
// trailing control, and two pieces of chrome here would mean two places to keep
// in step.
public partial class CommandChip
{
    [Parameter, EditorRequired]
    public string Command { get; set; } = "";

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    private bool _copied;

    private async Task CopyAsync()
    {
        try
        {
            // Throws JSException when the browser refuses clipboard access, which skips the check
            // mark entirely.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", Command);
            _copied = true;
            // Needed because the flag must show during the await below, before the event handler
            // finishes and Blazor re-renders on its own.
            StateHasChanged();
            await Task.Delay(1500);
            // No StateHasChanged here: the event handler's completion triggers the re-render that
            // puts the copy icon back after 1.5 seconds.
            _copied = false;
        }
        catch (JSException)
        {
            // No clipboard access. The command is still readable to select by hand.
        }
    }
}
