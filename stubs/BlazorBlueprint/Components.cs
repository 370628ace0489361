// Stand-in for BlazorBlueprint: the display components BridaVan uses (alerts, badges, cards, fields,
// empty states, avatars, progress, skeletons, spinners), each one plain HTML element.
using BlazorBlueprint.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BlazorBlueprint.Components;

public class BbAlert : BbElement
{
    [Parameter] public AlertVariant Variant { get; set; }
    [Parameter] public bool AccentBorder { get; set; }
    [Parameter] public RenderFragment? Icon { get; set; }
    [Parameter] public RenderFragment? Actions { get; set; }
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        b.AddAttribute(10, "role", "alert");
        b.AddAttribute(11, "data-variant", Lower(Variant));
        if (AccentBorder) b.AddAttribute(12, "data-accent-border", "true");
    }
    protected override void AddContent(RenderTreeBuilder b)
    {
        b.AddContent(0, Icon);
        b.AddContent(1, ChildContent);
        if (Actions is null) return;
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "bb-alert-actions");
        b.AddContent(4, Actions);
        b.CloseElement();
    }
}
public class BbAlertTitle : BbElement { }
public class BbAlertDescription : BbElement { }

public class BbBadge : BbElement
{
    [Parameter] public BadgeVariant Variant { get; set; }
    protected override string Tag => "span";
    protected override void AddAttributes(RenderTreeBuilder b) => b.AddAttribute(10, "data-variant", Lower(Variant));
}

public class BbAvatar : BbElement { protected override string Tag => "span"; }
public class BbAvatarFallback : BbElement { protected override string Tag => "span"; }
public class BbAvatarImage : BbElement
{
    [Parameter] public string? Source { get; set; }
    protected override string Tag => "img";
    protected override bool Visible => !string.IsNullOrEmpty(Source);
    protected override void AddAttributes(RenderTreeBuilder b) => b.AddAttribute(10, "src", Source);
}

public class BbCard : BbElement { }
public class BbCardHeader : BbElement { }
public class BbCardTitle : BbElement { }
public class BbCardDescription : BbElement { }
public class BbCardContent : BbElement { }
public class BbCardFooter : BbElement { }

public class BbEmpty : BbElement
{
    [Parameter] public RenderFragment? Icon { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public string? Description { get; set; }
    protected override void AddContent(RenderTreeBuilder b)
    {
        b.AddContent(0, Icon);
        Text(b, 1, "bb-empty-title", Title);
        Text(b, 5, "bb-empty-description", Description);
        b.AddContent(9, ChildContent);
    }
    private static void Text(RenderTreeBuilder b, int seq, string cls, string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        b.OpenElement(seq, "div");
        b.AddAttribute(seq + 1, "class", cls);
        b.AddContent(seq + 2, text);
        b.CloseElement();
    }
}

public class BbField : BbElement
{
    [Parameter] public bool IsInvalid { get; set; }
    [Parameter] public FieldOrientation Orientation { get; set; }
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        b.AddAttribute(10, "role", "group");
        b.AddAttribute(11, "data-orientation", Lower(Orientation));
        if (IsInvalid) b.AddAttribute(12, "data-invalid", "true");
    }
}
public class BbFieldContent : BbElement { }
public class BbFieldDescription : BbElement { protected override string Tag => "p"; }
public class BbFieldError : BbElement
{
    protected override string Tag => "p";
    protected override void AddAttributes(RenderTreeBuilder b) => b.AddAttribute(10, "role", "alert");
}
public class BbLabel : BbElement
{
    [Parameter] public string? For { get; set; }
    protected override string Tag => "label";
    protected override void AddAttributes(RenderTreeBuilder b) => b.AddAttribute(10, "for", For);
}
public class BbFieldLabel : BbLabel { }

public class BbProgress : BbElement
{
    [Parameter] public double Value { get; set; }
    [Parameter] public double Max { get; set; } = 100;
    [Parameter] public bool ShowLabel { get; set; }
    private double Percent => Max <= 0 ? 0 : Math.Clamp(Value / Max * 100, 0, 100);
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        b.AddAttribute(10, "role", "progressbar");
        b.AddAttribute(11, "aria-valuenow", Value);
        b.AddAttribute(12, "aria-valuemax", Max);
    }
    protected override void AddContent(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "bb-progress-indicator");
        b.AddAttribute(2, "style", FormattableString.Invariant($"width:{Percent:0.##}%"));
        b.CloseElement();
        if (ShowLabel) b.AddContent(3, FormattableString.Invariant($"{Percent:0}%"));
    }
}

public class BbSkeleton : BbElement
{
    [Parameter] public string? Width { get; set; }
    [Parameter] public string? Height { get; set; }
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        b.AddAttribute(10, "aria-hidden", "true");
        b.AddAttribute(11, "style", $"{(Width is null ? "" : $"width:{Width};")}{(Height is null ? "" : $"height:{Height};")}");
    }
}

public class BbSpinner : BbElement
{
    [Parameter] public SpinnerSize Size { get; set; }
    protected override string Tag => "span";
    protected override void AddAttributes(RenderTreeBuilder b)
    {
        b.AddAttribute(10, "role", "status");
        b.AddAttribute(11, "aria-label", "Loading");
        b.AddAttribute(12, "data-size", Lower(Size));
    }
}

/// <summary>Where portalled content would mount; the stand-in renders overlays in place, so this stays empty.</summary>
public class BbPortalHost : BbElement { }
