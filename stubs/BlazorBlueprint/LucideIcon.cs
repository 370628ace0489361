// Stand-in for BlazorBlueprint.Icons.Lucide: an icon is a blank placeholder element named by its icon.
using BlazorBlueprint.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BlazorBlueprint.Icons.Lucide.Components
{
    public class LucideIcon : BbElement
    {
        [Parameter] public string? Name { get; set; }
        [Parameter] public int Size { get; set; } = 24;
        [Parameter] public string? AriaLabel { get; set; }
        protected override string Tag => "span";
        protected override string Slot => $"lucide lucide-{Name}";
        protected override void AddAttributes(RenderTreeBuilder b)
        {
            b.AddAttribute(10, "data-icon", Name);
            b.AddAttribute(11, "style", $"display:inline-block;width:{Size}px;height:{Size}px");
            if (AriaLabel is null) b.AddAttribute(12, "aria-hidden", "true");
            else { b.AddAttribute(13, "role", "img"); b.AddAttribute(14, "aria-label", AriaLabel); }
        }
    }
}

namespace BlazorBlueprint.Icons.Lucide
{
    /// <summary>The icon set's root namespace, which BridaVan imports; the icon itself is in .Components.</summary>
    internal static class LucideNote { }
}
