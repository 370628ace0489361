using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// Switch between panes by dropdown; optional Previous/Next stepper beside it.
/// </summary>
public class PaneSwitcher<TValue> : ComponentBase
{
    [Parameter] public TValue? Value { get; set; }
    [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
    /// <summary>The larger grouping shown before the picker, e.g. "Basics".</summary>
    [Parameter, EditorRequired] public string Area { get; set; } = "";
    [Parameter, EditorRequired] public IReadOnlyList<Choice<TValue>> Options { get; set; } = [];
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public bool Stepper { get; set; }
    [Parameter] public string PreviousLabel { get; set; } = "Previous";
    [Parameter] public string NextLabel { get; set; } = "Next";
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public string? Class { get; set; }

    /// <summary>
    /// Position of Value in Options by default equality; -1 when Value is null or matches no
    /// option, which disables both stepper buttons.
    /// </summary>
    private int Index => Options.ToList().FindIndex(c => EqualityComparer<TValue>.Default.Equals(c.Value, Value));
    private Choice<TValue>? Previous => Index > 0 ? Options[Index - 1] : null;
    /// <summary>
    /// Next needs Index &gt;= 0 so that an unmatched Value (-1) does not step to the first option.
    /// </summary>
    private Choice<TValue>? Next => Index >= 0 && Index + 1 < Options.Count ? Options[Index + 1] : null;

    /// <summary>
    /// The stepper only raises ValueChanged; Value itself changes when the parent binds the new
    /// value back.
    /// </summary>
    private Task GoPreviousAsync() => Previous is { } c ? ValueChanged.InvokeAsync(c.Value) : Task.CompletedTask;
    private Task GoNextAsync() => Next is { } c ? ValueChanged.InvokeAsync(c.Value) : Task.CompletedTask;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Class is appended as is, so a null Class leaves a trailing space.
        builder.AddAttribute(1, "class", "bridavan-section-select " + Class);

        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "bridavan-section-select__area");
        builder.AddContent(4, Area);
        builder.CloseElement();
        builder.AddContent(5, " ");

        builder.OpenComponent<LucideIcon>(6);
        builder.AddComponentParameter(7, "Name", "chevron-right");
        builder.AddComponentParameter(8, "Size", 14);
        // The chevron reuses the area class so it takes the same styling as the area label.
        builder.AddComponentParameter(9, "Class", "bridavan-section-select__area");
        builder.CloseComponent();
        builder.AddContent(10, " ");

        builder.OpenComponent<OptionSelect<TValue>>(11);
        builder.AddComponentParameter(12, "Value", Value);
        builder.AddComponentParameter(13, "ValueChanged", ValueChanged);
        builder.AddComponentParameter(14, "Options", Options);
        // Area doubles as the dropdown's accessible name, since the visible area text is not tied
        // to it.
        builder.AddComponentParameter(15, "AriaLabel", Area);
        builder.AddComponentParameter(16, "Placeholder", Placeholder);
        builder.AddComponentParameter(17, "TriggerClass", "bridavan-pane-switcher__trigger");
        builder.CloseComponent();

        // Sequence numbers 18 to 36 stay fixed whether or not this block renders, so the diff
        // matches ChildContent at 37 either way.
        if (Stepper)
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "bridavan-pane-switcher__stepper");

            builder.OpenComponent<BbButton>(20);
            builder.AddComponentParameter(21, "Variant", ButtonVariant.Ghost);
            builder.AddComponentParameter(22, "Size", ButtonSize.IconSmall);
            builder.AddComponentParameter(23, "Disabled", Previous is null);
            builder.AddComponentParameter(24, "aria-label", PreviousLabel);
            builder.AddComponentParameter(25, "title", PreviousLabel);
            builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoPreviousAsync));
            // The nested fragment has its own builder scope, so its sequence numbers restart at 0.
            builder.AddComponentParameter(27, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenComponent<LucideIcon>(0);
                inner.AddComponentParameter(1, "Name", "chevron-left");
                inner.AddComponentParameter(2, "Size", 16);
                inner.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddContent(28, " ");

            builder.OpenComponent<BbButton>(29);
            builder.AddComponentParameter(30, "Variant", ButtonVariant.Ghost);
            builder.AddComponentParameter(31, "Size", ButtonSize.IconSmall);
            builder.AddComponentParameter(32, "Disabled", Next is null);
            builder.AddComponentParameter(33, "aria-label", NextLabel);
            builder.AddComponentParameter(34, "title", NextLabel);
            builder.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, GoNextAsync));
            builder.AddComponentParameter(36, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenComponent<LucideIcon>(0);
                inner.AddComponentParameter(1, "Name", "chevron-right");
                inner.AddComponentParameter(2, "Size", 16);
                inner.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
        }

        builder.AddContent(37, ChildContent);
        builder.CloseElement();
    }
}

/// <summary>
/// Every sibling page in one place, with the page being read marked. Renders as a list of links
/// or as a PaneSwitcher.
/// </summary>
public class SectionNav : ComponentBase, IDisposable
{
    [Parameter] public SectionNavVariant Variant { get; set; }
    [Parameter, EditorRequired] public IReadOnlyList<SectionGroup> Groups { get; set; } = [];
    /// <summary>Which page to mark current. Defaults to the current URL, so normally leave it off.</summary>
    [Parameter] public string? CurrentUrl { get; set; }
    [Parameter, EditorRequired] public string AriaLabel { get; set; } = "";

    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Longest matching link wins: for path "/docs/intro", both "/docs" and "/docs/intro" match and
    /// the latter is chosen. Returns null when nothing matches.
    /// </summary>
    internal SectionLink? Current
    {
        get
        {
            var path = CurrentUrl ?? Navigation.ToAbsoluteUri(Navigation.Uri).AbsolutePath;

            // MaxBy keeps the first maximum, so two links sharing a URL-prefix length keep
            // their catalog order rather than a Distinct/OrderByDescending guess.
            return Groups.SelectMany(g => g.Links)
                .Where(l => !l.External && (path == l.Url || path.StartsWith(l.Url.TrimEnd('/') + "/", StringComparison.Ordinal)))
                .MaxBy(l => l.Url.Length);
        }
    }

    /// <summary>
    /// Without this subscription the marked link would not move on in-app navigation, because
    /// parameters stay the same.
    /// </summary>
    protected override void OnInitialized() => Navigation.LocationChanged += OnLocationChanged;
    /// <summary>
    /// LocationChanged can fire off the renderer's context, so the re-render goes through
    /// InvokeAsync.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e) => _ = InvokeAsync(StateHasChanged);
    /// <summary>
    /// Unsubscribing here matters because NavigationManager outlives this component and would keep
    /// it reachable.
    /// </summary>
    public void Dispose() => Navigation.LocationChanged -= OnLocationChanged;

    private void Go(string url)
    {
        // Ignores an empty selection, such as the placeholder, instead of navigating to an empty
        // URL.
        if (!string.IsNullOrEmpty(url))
            Navigation.NavigateTo(url);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Variant == SectionNavVariant.List)
        {
            builder.OpenElement(0, "nav");
            builder.AddAttribute(1, "class", "bridavan-section-nav");
            builder.AddAttribute(2, "aria-label", AriaLabel);
            // Sequence numbers repeat inside the loops; without keys, rows are diffed by position.
            foreach (var group in Groups)
            {
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "bridavan-section-nav__group");
                if (!string.IsNullOrEmpty(group.Title))
                {
                    builder.OpenElement(5, "div");
                    builder.AddAttribute(6, "class", "bridavan-section-nav__heading");
                    builder.AddContent(7, group.Title);
                    builder.CloseElement();
                }
                foreach (var link in group.Links)
                {
                    builder.AddContent(8, RenderLink(link));
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            return;
        }

        // External links are left out of the dropdown, since choosing one navigates in the same
        // tab.
        IReadOnlyList<Choice<string>> options =
            [.. Groups.SelectMany(g => g.Links).Where(l => !l.External).Select(l => new Choice<string>(l.Url, l.Label, null, null))];

        builder.OpenComponent<PaneSwitcher<string>>(9);
        // AriaLabel serves as both the area text and the placeholder in this variant.
        builder.AddComponentParameter(10, "Area", AriaLabel);
        // Null when no link matches, so the switcher shows its placeholder and disables both
        // steppers.
        builder.AddComponentParameter(11, "Value", Current?.Url);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, Go));
        builder.AddComponentParameter(13, "Placeholder", AriaLabel);
        builder.AddComponentParameter(14, "Options", options);
        builder.CloseComponent();
    }

    private RenderFragment RenderLink(SectionLink link) => builder =>
    {
        // Current is recomputed for every link, so each render scans all groups once per link.
        var active = !link.External && link == Current;
        builder.OpenElement(0, "a");
        builder.AddAttribute(1, "class", "bridavan-section-nav__item " + (active ? "is-active" : ""));
        builder.AddAttribute(2, "href", link.Url);
        builder.AddAttribute(3, "target", link.External ? "_blank" : null);
        // New-tab links drop the referrer; rel and target are omitted for internal links because
        // the values are null.
        builder.AddAttribute(4, "rel", link.External ? "noreferrer" : null);
        builder.AddAttribute(5, "aria-current", active ? "page" : null);
        if (link.Icon is { } icon)
        {
            builder.OpenComponent<LucideIcon>(6);
            builder.AddComponentParameter(7, "Name", icon);
            builder.AddComponentParameter(8, "Size", 15);
            builder.AddComponentParameter(9, "Class", "bridavan-section-nav__icon");
            builder.CloseComponent();
        }
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "bridavan-section-nav__text");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "bridavan-section-nav__label");
        builder.AddContent(14, link.Label);
        builder.AddContent(15, AttentionMark(link));
        builder.CloseElement();
        if (!string.IsNullOrEmpty(link.Blurb))
        {
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "bridavan-section-nav__blurb");
            builder.AddContent(18, link.Blurb);
            builder.CloseElement();
        }
        builder.CloseElement();
        if (link.External)
        {
            builder.OpenComponent<LucideIcon>(19);
            builder.AddComponentParameter(20, "Name", "arrow-up-right");
            builder.AddComponentParameter(21, "Size", 14);
            builder.AddComponentParameter(22, "Class", "bridavan-section-nav__icon");
            builder.CloseComponent();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Renders nothing unless Attention is set; the dot reuses the Info status tone.
    /// </summary>
    private static RenderFragment AttentionMark(SectionLink link) => builder =>
    {
        if (!link.Attention)
            return;

        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "bridavan-section-nav__attention " + StatusTones.DotClass(StatusTone.Info));
        builder.AddAttribute(2, "title", "Something is waiting for you here");
        builder.AddAttribute(3, "aria-label", "Needs attention");
        builder.CloseElement();
    };
}
