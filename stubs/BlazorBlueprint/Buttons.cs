// Stand-in for BlazorBlueprint: buttons, the split button, dropdown and context menus, popovers,
// tooltips, the alert dialog and tabs, as plain HTML elements that open, close and raise callbacks.
using BlazorBlueprint.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BlazorBlueprint.Components;

public class BbButton : BbElement
{
    [Parameter] public ButtonVariant Variant { get; set; }
    [Parameter] public ButtonSize Size { get; set; }
    [Parameter] public ButtonType Type { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool Loading { get; set; }
    [Parameter] public string? LoadingText { get; set; }
    [Parameter] public bool HideContent { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public string? Tooltip { get; set; }
    [Parameter] public string? Href { get; set; }
    [Parameter] public string? Target { get; set; }
    [Parameter] public string? Rel { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }

    protected override string Tag => Href is null ? "button" : "a";
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        if (Href is null)
        {
            b.AddAttribute(10, "type", Lower(Type));
            b.AddAttribute(11, "disabled", Disabled || Loading);
        }
        else
        {
            b.AddAttribute(12, "href", Href);
            b.AddAttribute(13, "target", Target);
            b.AddAttribute(14, "rel", Rel);
        }
        b.AddAttribute(15, "data-variant", Lower(Variant));
        b.AddAttribute(16, "data-size", Lower(Size));
        b.AddAttribute(17, "aria-label", AriaLabel);
        b.AddAttribute(18, "title", Tooltip);
        if (!Disabled && !Loading) b.AddAttribute(19, "onclick", OnClick);
    }
    protected override void AddContent(RenderTreeBuilder b)
    {
        if (Loading)
        {
            b.OpenComponent<BbSpinner>(0);
            b.AddComponentParameter(1, "Size", SpinnerSize.Small);
            b.CloseComponent();
            if (LoadingText is not null) { b.AddContent(2, LoadingText); return; }
        }
        if (!HideContent) { b.AddContent(3, ChildContent); return; }
        b.OpenElement(4, "span");
        b.AddAttribute(5, "class", "sr-only");
        b.AddContent(6, ChildContent);
        b.CloseElement();
    }
}

/// <summary>A button with a second, menu-opening half; the menu holds DropdownContent.</summary>
public class BbSplitButton : BbOpenRoot
{
    [Parameter] public ButtonVariant Variant { get; set; }
    [Parameter] public ButtonSize Size { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public string? AriaLabel { get; set; }
    [Parameter] public string? DropdownAriaLabel { get; set; }
    [Parameter] public RenderFragment? DropdownContent { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }

    protected override void AddContent(RenderTreeBuilder b)
    {
        Button(b, 0, AriaLabel, OnClick, ChildContent);
        Button(b, 10, DropdownAriaLabel, EventCallback.Factory.Create<MouseEventArgs>(this, () => SetOpenAsync(!IsOpen)), null);
        if (!IsOpen) return;
        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "bb-split-button-menu");
        b.AddAttribute(22, "role", "menu");
        b.OpenComponent<CascadingValue<BbOpenRoot>>(23);
        b.AddComponentParameter(24, "Value", this);
        b.AddComponentParameter(25, "ChildContent", DropdownContent);
        b.CloseComponent();
        b.CloseElement();
    }
    private void Button(RenderTreeBuilder b, int seq, string? label, EventCallback<MouseEventArgs> click, RenderFragment? content)
    {
        b.OpenComponent<BbButton>(seq);
        b.AddComponentParameter(seq + 1, "Variant", Variant);
        b.AddComponentParameter(seq + 2, "Size", Size);
        b.AddComponentParameter(seq + 3, "Disabled", Disabled);
        b.AddComponentParameter(seq + 4, "AriaLabel", label);
        b.AddComponentParameter(seq + 5, "OnClick", click);
        b.AddComponentParameter(seq + 6, "ChildContent", content ?? (c => c.AddMarkupContent(0, "<span class=\"bb-split-button-caret\" aria-hidden=\"true\"></span>")));
        b.CloseComponent();
    }
}

/// <summary>A menu entry: runs OnClick and, unless CloseOnSelect is off, closes its menu.</summary>
public class BbMenuItem : BbElement
{
    [CascadingParameter] public BbOpenRoot? Root { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool CloseOnSelect { get; set; } = true;
    [Parameter] public string? Href { get; set; }
    [Parameter] public string? Target { get; set; }
    protected override string Tag => Href is null ? "div" : "a";
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        b.AddAttribute(10, "role", "menuitem");
        b.AddAttribute(11, "href", Href);
        b.AddAttribute(12, "target", Target);
        if (Disabled) { b.AddAttribute(13, "aria-disabled", "true"); return; }
        b.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectAsync));
    }
    private async Task SelectAsync(MouseEventArgs e)
    {
        await OnClick.InvokeAsync(e);
        if (CloseOnSelect && Root is not null) await Root.SetOpenAsync(false);
    }
}
public class BbMenuSeparator : BbElement
{
    protected override void AddAttributes(RenderTreeBuilder b) => b.AddAttribute(10, "role", "separator");
}

public class BbSplitButtonItem : BbMenuItem { }
public class BbSplitButtonSeparator : BbMenuSeparator { }

public class BbDropdownMenu : BbOpenRoot
{
    [Parameter] public EventCallback<bool> OnOpenChange { get; set; }
    public override async Task SetOpenAsync(bool open)
    {
        var changed = open != IsOpen;
        await base.SetOpenAsync(open);
        if (changed) await OnOpenChange.InvokeAsync(open);
    }
}
public class BbDropdownMenuTrigger : BbOpenTrigger { }
public class BbDropdownMenuContent : BbPlacedContent { }
public class BbDropdownMenuItem : BbMenuItem { }
public class BbDropdownMenuLabel : BbElement { }
public class BbDropdownMenuSeparator : BbMenuSeparator { }

/// <summary>Content placed beside its trigger: Side, Align and Offset travel as data attributes.</summary>
public class BbPlacedContent : BbOpenContent
{
    [Parameter] public PopoverSide Side { get; set; }
    [Parameter] public PopoverAlign Align { get; set; }
    [Parameter] public int Offset { get; set; }
    /// <summary>
    /// This stub only writes placement as data attributes and nothing positions the content, unlike
    /// the library, which places it beside the trigger.
    /// </summary>
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        b.AddAttribute(10, "data-side", Lower(Side));
        b.AddAttribute(11, "data-align", Lower(Align));
        b.AddAttribute(12, "data-offset", Offset);
    }
}

public class BbPopover : BbOpenRoot { }
public class BbPopoverTrigger : BbOpenTrigger { }
public class BbPopoverContent : BbPlacedContent { }

/// <summary>Opens on a right click of its trigger.</summary>
public class BbContextMenu : BbOpenRoot { }
public class BbContextMenuTrigger : BbElement
{
    [CascadingParameter] public BbOpenRoot? Root { get; set; }
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        b.AddAttribute(10, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, () => Root?.SetOpenAsync(true) ?? Task.CompletedTask));
        b.AddEventPreventDefaultAttribute(11, "oncontextmenu", true);
    }
}
public class BbContextMenuContent : BbOpenContent
{
    protected override void AddAttributes(RenderTreeBuilder b) => b.AddAttribute(10, "role", "menu");
}
public class BbContextMenuItem : BbMenuItem { }
public class BbContextMenuSeparator : BbMenuSeparator { }

/// <summary>Shows its content while the pointer or focus is on the trigger.</summary>
public class BbTooltip : BbOpenRoot { protected override string Tag => "span"; }
public class BbTooltipTrigger : BbElement
{
    [CascadingParameter] public BbOpenRoot? Root { get; set; }
    [Parameter] public bool AsChild { get; set; }
    [Parameter] public bool Focusable { get; set; }
    /// <summary>
    /// AsChild is ignored, so a span always wraps the content. In the library, AsChild gives the
    /// trigger behaviour to the child element instead.
    /// </summary>
    protected override string Tag => "span";
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        if (Focusable) b.AddAttribute(10, "tabindex", "0");
        b.AddAttribute(11, "onmouseenter", EventCallback.Factory.Create(this, () => Root?.SetOpenAsync(true) ?? Task.CompletedTask));
        b.AddAttribute(12, "onmouseleave", EventCallback.Factory.Create(this, () => Root?.SetOpenAsync(false) ?? Task.CompletedTask));
        b.AddAttribute(13, "onfocusin", EventCallback.Factory.Create(this, () => Root?.SetOpenAsync(true) ?? Task.CompletedTask));
        b.AddAttribute(14, "onfocusout", EventCallback.Factory.Create(this, () => Root?.SetOpenAsync(false) ?? Task.CompletedTask));
    }
}
public class BbTooltipContent : BbPlacedContent
{
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        base.AddAttributes(b);
        b.AddAttribute(20, "role", "tooltip");
    }
}

/// <summary>A modal confirmation: its content shows while Open.</summary>
public class BbAlertDialog : BbOpenRoot { }
public class BbAlertDialogContent : BbOpenContent
{
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        b.AddAttribute(10, "role", "alertdialog");
        b.AddAttribute(11, "aria-modal", "true");
    }
}
public class BbAlertDialogHeader : BbElement { }
public class BbAlertDialogTitle : BbElement { protected override string Tag => "h2"; }
public class BbAlertDialogDescription : BbElement { protected override string Tag => "p"; }
public class BbAlertDialogFooter : BbElement { }

/// <summary>Tabs: the trigger whose Value is the current one is selected, and only its content shows.</summary>
public class BbTabs : BbElement
{
    private string? _last;
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    public string? Current { get; private set; }
    protected override void OnParametersSet()
    {
        if (_last != Value) Current = Value;
        _last = Value;
    }
    public async Task SelectAsync(string? value)
    {
        if (value == Current) return;
        Current = value;
        await ValueChanged.InvokeAsync(value!);
        StateHasChanged();
    }
    protected override void AddContent(RenderTreeBuilder b)
    {
        b.OpenComponent<CascadingValue<BbTabs>>(0);
        b.AddComponentParameter(1, "Value", this);
        b.AddComponentParameter(2, "ChildContent", ChildContent);
        b.CloseComponent();
    }
}
public class BbTabsList : BbElement
{
    [Parameter] public bool Responsive { get; set; }
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        b.AddAttribute(10, "role", "tablist");
        if (Responsive) b.AddAttribute(11, "data-responsive", "true");
    }
}
public class BbTabsTrigger : BbElement
{
    [CascadingParameter] public BbTabs? Tabs { get; set; }
    [Parameter] public string? Value { get; set; }
    private bool Active => Tabs?.Current == Value;
    protected override string Tag => "button";
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        b.AddAttribute(10, "type", "button");
        b.AddAttribute(11, "role", "tab");
        b.AddAttribute(12, "aria-selected", Active ? "true" : "false");
        b.AddAttribute(13, "data-state", Active ? "active" : "inactive");
        b.AddAttribute(14, "onclick", EventCallback.Factory.Create(this, () => Tabs?.SelectAsync(Value) ?? Task.CompletedTask));
    }
}
public class BbTabsContent : BbElement
{
    [CascadingParameter] public BbTabs? Tabs { get; set; }
    [Parameter] public string? Value { get; set; }
    [Parameter] public bool ForceMount { get; set; }
    private bool Active => Tabs?.Current == Value;
    protected override bool Visible => Active || ForceMount;
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        b.AddAttribute(10, "role", "tabpanel");
        b.AddAttribute(11, "hidden", !Active);
    }
}
