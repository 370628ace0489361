using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.UI.Components;

/// <summary>
/// The BridaVan mark, rendered as an inline svg filled with
/// <c>currentColor</c> so callers style it through CSS color.
/// </summary>
public class BridaVanIcon : ComponentBase
{
    [Parameter] public string Class { get; set; }

    /// <summary>Rendered width and height in pixels. Defaults to the icon size.</summary>
    [Parameter] public int Size { get; set; } = 16;

    /// <summary>
    /// Sequence numbers are fixed literals so the diff matches frames across renders; keep them
    /// constant.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "svg");
        // The path is drawn in a 140-unit box and scales to Size, e.g. 16 renders it at about 0.11
        // scale.
        __builder.AddAttribute(1, "viewBox", "0 0 140 140");
        __builder.AddAttribute(2, "fill", "none");
        __builder.AddAttribute(3, "xmlns", "http://www.w3.org/2000/svg");
        // Width and height share Size, so the mark always stays square.
        __builder.AddAttribute(4, "width", Size);
        __builder.AddAttribute(5, "height", Size);
        __builder.AddAttribute(6, "class", Class);
        // Raw markup content is emitted as-is and not diffed. The evenodd rule makes the inner
        // subpath cut a hole through the outer circle.
        __builder.AddMarkupContent(7, "<path fill-rule=\"evenodd\" clip-rule=\"evenodd\" d=\"M140.862 70.482C140.862 109.231 109.45 140.643 70.702 140.643C31.953 140.643 0.541 109.231 0.541 70.482C0.541 31.733 31.953 0.321 70.702 0.321C109.45 0.321 140.862 31.733 140.862 70.482ZM80.975 26.991C77.985 24.001 73.93 22.321 69.701 22.321C65.473 22.321 61.418 24.001 58.428 26.991C55.438 29.981 53.758 34.037 53.758 38.265V54.209H37.814C33.586 54.209 29.53 55.889 26.54 58.879C23.55 61.869 21.871 65.924 21.871 70.153C21.871 74.381 23.55 78.436 26.54 81.426C29.53 84.416 33.586 86.096 37.814 86.096C42.043 86.096 46.098 84.416 49.088 81.426C52.078 78.436 53.758 74.381 53.758 70.153V54.209H85.645V86.096H69.701C66.548 86.096 63.465 87.032 60.843 88.783C58.222 90.535 56.178 93.025 54.972 95.939C53.765 98.852 53.449 102.057 54.065 105.15C54.68 108.243 56.198 111.083 58.428 113.313C60.657 115.543 63.498 117.061 66.591 117.676C69.684 118.292 72.889 117.976 75.802 116.769C78.716 115.563 81.206 113.519 82.958 110.897C84.709 108.276 85.645 105.193 85.645 102.04V86.096C103.256 86.096 117.533 71.82 117.533 54.209H85.645V38.265C85.645 34.036 83.965 29.981 80.975 26.991Z\" fill=\"currentColor\"></path>");
        __builder.CloseElement();
    }
}
