using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A list surface for <see cref="ItemRow"/> components: one
/// <c>role="list"</c> wrapper around the rows, so each row's listitem role
/// has its list.
/// <para>
/// With IsEmpty and an Empty fragment, the caller's empty state replaces the
/// wrapper outright.
/// </para>
/// </summary>
public class ItemList : ComponentBase
{
    /// <summary>The rows — <see cref="ItemRow"/> components, in order.</summary>
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Empty state toggle — when true and Empty is set, the list renders no
    /// wrapper and shows Empty alone. False by default.
    /// </summary>
    [Parameter]
    public bool IsEmpty { get; set; }

    /// <summary>
    /// What the list renders in place of its surface when IsEmpty is true.
    /// Ignored unless IsEmpty.
    /// </summary>
    [Parameter]
    public RenderFragment? Empty { get; set; }

    /// <summary>
    /// Screen-reader name for the role="list" wrapper — rendered as aria-label
    /// (omitted when null).
    /// </summary>
    [Parameter]
    public string? AriaLabel { get; set; }

    /// <summary>
    /// Extra classes the list wrapper renders after its own.
    /// </summary>
    [Parameter]
    public string? Class { get; set; }

    /// <inheritdoc cref="ComponentBase.BuildRenderTree"/>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Both conditions are needed: IsEmpty alone, without an Empty fragment, still renders the
        // wrapper with whatever ChildContent holds.
        if (IsEmpty && Empty is not null)
        {
            // The empty state replaces the role list wrapper entirely, so no list is announced
            // when nothing is in it.
            __builder.AddContent(0, Empty);
        }
        else
        {
            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "class", $"bridavan-item-list {Class}");
            __builder.AddAttribute(3, "role", "list");
            // A null AriaLabel drops the attribute rather than rendering an empty name.
            __builder.AddAttribute(4, "aria-label", AriaLabel);
            __builder.AddContent(5, ChildContent);
            __builder.CloseElement();
        }
    }
}
