using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components.Editor;

/// <summary>
/// A text editor with a line-number gutter, for editing a file's text as-is.
/// </summary>
/// <remarks>
/// A thin wrapper around <see cref="TextWithGutter"/> that supplies the
/// <c>bg-background</c> wrapper styling. Callers bind the whole text with
/// <c>Content</c> / <c>ContentChanged</c>; it does no JS interop, so the gutter,
/// editing and scroll notifications all come from <see cref="TextWithGutter"/>.
/// </remarks>
public class TextEditor : ComponentBase
{
    /// <summary>The editor's text — read from and written to the parent's copy.</summary>
    [Parameter, EditorRequired] public string Content { get; set; } = string.Empty;

    /// <summary>Pushes the edited text back up out of the editor.</summary>
    [Parameter] public EventCallback<string> ContentChanged { get; set; }

    /// <summary>
    /// Where to put the scroll back to once the text is first rendered, as a
    /// document scroll offset in CSS pixels — <c>null</c> means <b>nowhere</b>.
    /// </summary>
    [Parameter] public double? ScrollTop { get; set; }

    /// <summary>
    /// Reports the document scroll offset as the user scrolls — forwarded from
    /// the inner <see cref="TextWithGutter"/>.
    /// </summary>
    [Parameter] public EventCallback<double> ScrollTopChanged { get; set; }

    /// <summary>
    /// What identifies the document being shown — a new key means a different
    /// file, which gets a fresh restore rather than being handed the previous
    /// one's offset. <c>null</c> while the document is still being loaded.
    /// </summary>
    [Parameter] public string? ScrollKey { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Every parameter is forwarded as-is; ScrollKey and ScrollTop handling, including the null
        // cases, is decided by TextWithGutter.
        builder.OpenComponent<TextWithGutter>(0);
        builder.AddComponentParameter(1, "Content", Content);
        // The callbacks are rewrapped with this component as receiver, which also makes an unset
        // ContentChanged a no-op rather than null.
        builder.AddComponentParameter(2, "ContentChanged", EventCallback.Factory.Create(this, ContentChanged));
        builder.AddComponentParameter(3, "WrapperClass", "bg-background");
        builder.AddComponentParameter(4, "ScrollTop", ScrollTop);
        builder.AddComponentParameter(5, "ScrollTopChanged", EventCallback.Factory.Create(this, ScrollTopChanged));
        builder.AddComponentParameter(6, "ScrollKey", ScrollKey);
        builder.CloseComponent();
    }
}
