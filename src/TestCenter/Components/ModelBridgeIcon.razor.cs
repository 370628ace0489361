using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// A bridge icon. Strokes use <c>currentColor</c>, so the icon carries
/// whatever colour it is styled with.
/// </summary>
public class ModelBridgeIcon : ComponentBase
{
    /// <summary>CSS classes applied to the &lt;svg&gt; element.</summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// Width and height in pixels.
    /// </summary>
    [Parameter]
    public int Size { get; set; } = 16;

    /// <summary>
    /// Sequence numbers are fixed literals so the diff stays stable across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "svg");
        builder.AddAttribute(1, "viewBox", "0 0 24 24");
        builder.AddAttribute(2, "fill", "none");
        // Using currentColor lets the surrounding text colour drive the icon.
        builder.AddAttribute(3, "stroke", "currentColor");
        builder.AddAttribute(4, "stroke-width", "2");
        builder.AddAttribute(5, "stroke-linecap", "round");
        builder.AddAttribute(6, "stroke-linejoin", "round");
        // Marked hidden from assistive tech because it is decorative; any label belongs on the
        // enclosing control.
        builder.AddAttribute(7, "aria-hidden", "true");
        // Size sets both dimensions, so the icon is always square and scales the 24-unit viewBox.
        builder.AddAttribute(8, "width", Size);
        builder.AddAttribute(9, "height", Size);
        builder.AddAttribute(10, "class", Class);
        builder.AddMarkupContent(11,
            "<path d=\"M6 4v16\"></path>\n" +
            "    <path d=\"M18 4v16\"></path>\n" +
            "    <path d=\"M2 15h20\"></path>\n" +
            "    <path d=\"M6 5q6 9 12 0\"></path>\n" +
            "    <path d=\"M2 12q3-3 4-7\"></path>\n" +
            "    <path d=\"M22 12q-3-3-4-7\"></path>");
        builder.CloseElement();
    }
}
