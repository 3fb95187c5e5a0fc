// Stand-in for Telvonex.Axiom.Components (the maker's UI library, not served): layout
// components rendering plain HTML with the classes the markup passes.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telvonex.Axiom.Components.Primitives;

namespace Telvonex.Axiom.Components.Layout;

public enum ButtonVariant { Primary, Secondary }

/// <summary>A small labelled pill.</summary>
public class Badge : ComponentBase
{
    public enum BadgeSize { Medium, Small }
    public enum BadgeVariant { Default, Neutral, Secondary, Success, Warning, Error, Danger }

    [Parameter] public BadgeSize Size { get; set; }
    [Parameter] public BadgeVariant Variant { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "span");
        b.AddAttribute(1, "class", $"badge badge-{Variant.ToString().ToLowerInvariant()} badge-{Size.ToString().ToLowerInvariant()}");
        b.AddContent(2, ChildContent);
        b.CloseElement();
    }
}

/// <summary>A bordered panel with an optional header.</summary>
public class Card : ComponentBase
{
    [Parameter] public string? Class { get; set; }
    [Parameter] public RenderFragment? Header { get; set; }
    [Parameter] public RenderFragment? Body { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", $"card {Class}".Trim());
        if (Header is not null)
        {
            b.OpenElement(2, "div");
            b.AddAttribute(3, "class", "card-header");
            b.AddContent(4, Header);
            b.CloseElement();
        }
        b.OpenElement(5, "div");
        b.AddAttribute(6, "class", "card-body");
        b.AddContent(7, Body);
        b.CloseElement();
        b.CloseElement();
    }
}

/// <summary>The page's title row, with its actions on the right.</summary>
public class PageHeader : ComponentBase
{
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Icon { get; set; }
    [Parameter] public string? Description { get; set; }
    [Parameter] public string? Class { get; set; }
    [Parameter] public RenderFragment? Actions { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "header");
        b.AddAttribute(1, "class", $"page-header {Class}".Trim());
        b.OpenElement(2, "h1");
        if (Icon is not null)
        {
            b.OpenComponent<Icon>(3);
            b.AddComponentParameter(4, "Name", Icon);
            b.CloseComponent();
        }
        b.AddContent(5, Title);
        b.CloseElement();
        if (Description is not null)
        {
            b.OpenElement(6, "p");
            b.AddContent(7, Description);
            b.CloseElement();
        }
        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "page-header-actions");
        b.AddContent(10, Actions);
        b.CloseElement();
        b.CloseElement();
    }
}

/// <summary>A button; while Loading it is also disabled.</summary>
public class Button : ComponentBase
{
    [Parameter] public ButtonVariant Variant { get; set; }
    [Parameter] public string? LeadingIcon { get; set; }
    [Parameter] public bool Loading { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", $"btn btn-{Variant.ToString().ToLowerInvariant()}");
        b.AddAttribute(3, "disabled", Disabled || Loading);
        b.AddAttribute(4, "onclick", OnClick);
        if (LeadingIcon is not null)
        {
            b.OpenComponent<Icon>(5);
            b.AddComponentParameter(6, "Name", Loading ? "spinner" : LeadingIcon);
            b.CloseComponent();
        }
        b.AddContent(7, ChildContent);
        b.CloseElement();
    }
}

/// <summary>A tab strip; the tabs inside register themselves and the active one renders.</summary>
public class Tabs : ComponentBase
{
    private readonly List<Tab> _tabs = [];

    [Parameter] public int ActiveTab { get; set; }
    [Parameter] public EventCallback<int> ActiveTabChanged { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    internal int Register(Tab tab)
    {
        _tabs.Add(tab);
        StateHasChanged();
        return _tabs.Count - 1;
    }

    private async Task SelectAsync(int index)
    {
        ActiveTab = index;
        await ActiveTabChanged.InvokeAsync(index);
    }

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "tabs");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "tab-strip");
        b.AddAttribute(4, "role", "tablist");
        for (var i = 0; i < _tabs.Count; i++)
        {
            var index = i;
            b.OpenElement(5, "button");
            b.SetKey(index);
            b.AddAttribute(6, "type", "button");
            b.AddAttribute(7, "role", "tab");
            b.AddAttribute(8, "class", index == ActiveTab ? "tab active" : "tab");
            b.AddAttribute(9, "onclick", EventCallback.Factory.Create(this, () => SelectAsync(index)));
            b.AddContent(10, _tabs[index].Title);
            b.CloseElement();
        }
        b.CloseElement();
        b.OpenComponent<CascadingValue<Tabs>>(11);
        b.AddComponentParameter(12, "Value", this);
        b.AddComponentParameter(13, "IsFixed", true);
        b.AddComponentParameter(14, "ChildContent", ChildContent);
        b.CloseComponent();
        b.CloseElement();
    }
}

/// <summary>One tab of a <see cref="Tabs"/>; renders its content only while it is the active one.</summary>
public class Tab : ComponentBase
{
    private int _index = -1;

    [CascadingParameter] public Tabs? Parent { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? IconName { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void OnInitialized() => _index = Parent?.Register(this) ?? 0;

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        if (Parent is not null && Parent.ActiveTab != _index) return;
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "tab-panel");
        b.AddAttribute(2, "role", "tabpanel");
        b.AddContent(3, ChildContent);
        b.CloseElement();
    }
}
