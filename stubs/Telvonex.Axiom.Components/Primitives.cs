// Stand-in for Telvonex.Axiom.Components (the maker's UI library, not served): an icon by name.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Telvonex.Axiom.Components.Primitives;

/// <summary>A named icon, rendered as a span the host's icon font styles.</summary>
public class Icon : ComponentBase
{
    [Parameter] public string Name { get; set; } = "";
    [Parameter] public int Size { get; set; } = 16;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", $"icon icon-{Name}");
        b.AddAttribute(2, "style", $"font-size:{Size}px");
        b.AddAttribute(3, "aria-hidden", "true");
        b.CloseElement();
    }
}
