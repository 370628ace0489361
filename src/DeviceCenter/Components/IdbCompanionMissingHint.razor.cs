using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DeviceCenter.Components;

/// <summary>
/// Hint shown when <c>idb_companion</c> can't be found. It gives the install
/// steps and the environment variable that points at an existing binary.
/// </summary>
public class IdbCompanionMissingHint : ComponentBase
{
    /// <summary>
    /// Static content: it takes no parameters and never re-renders on its own.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex items-center gap-3 px-3 py-2 rounded-md border border-dashed text-sm text-muted-foreground");

        builder.OpenComponent<LucideIcon>(2);
        builder.AddComponentParameter(3, "Name", "tablet-smartphone");
        builder.AddComponentParameter(4, "Size", 14);
        builder.CloseComponent();

        builder.OpenElement(5, "span");
        builder.AddMarkupContent(6,
            "<span class=\"font-mono text-xs\">idb_companion</span> not found — install it via ");
        // The ampersands are HTML-escaped because AddMarkupContent inserts raw markup; a bare &
        // would be parsed as an entity start.
        builder.AddMarkupContent(7,
            "<span class=\"font-mono text-xs\">brew tap facebook/fb &amp;&amp; brew trust facebook/fb &amp;&amp; brew install idb-companion</span> " +
            "(needs full Xcode, not just the CLI tools) or set ");
        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "font-mono text-xs");
        // Added as text, not markup, so the variable name is encoded like any content.
        builder.AddContent(10, "BRIDAVAN_IDB_COMPANION_PATH");
        builder.CloseElement();
        builder.AddMarkupContent(11, ".");
        builder.CloseElement();

        builder.CloseElement();
    }
}
