// Stand-in for Telvonex.Axiom.Components (the maker's UI library, not served): feedback
// components rendering plain HTML with the classes the markup passes.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Telvonex.Axiom.Components.Feedback;

/// <summary>A coloured message box with an optional title.</summary>
public class Alert : ComponentBase
{
    public enum AlertVariant { Default, Info, Success, Warning, Error, Danger }

    [Parameter] public AlertVariant Variant { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", $"alert alert-{Variant.ToString().ToLowerInvariant()} {Class}".Trim());
        b.AddAttribute(2, "role", "alert");
        if (Title is not null)
        {
            b.OpenElement(3, "div");
            b.AddAttribute(4, "class", "alert-title");
            b.AddContent(5, Title);
            b.CloseElement();
        }
        b.AddContent(6, ChildContent);
        b.CloseElement();
    }
}

/// <summary>A grey placeholder bar shown while content loads.</summary>
public class Skeleton : ComponentBase
{
    [Parameter] public string? Height { get; set; }
    [Parameter] public string? Width { get; set; }
    [Parameter] public string? Class { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", $"skeleton {Class}".Trim());
        b.AddAttribute(2, "style", $"height:{Height};width:{Width}");
        b.CloseElement();
    }
}
