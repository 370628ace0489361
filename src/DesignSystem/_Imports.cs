using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using BlazorBlueprint.Components;
using BlazorBlueprint.Primitives;
using BlazorBlueprint.Icons.Lucide;
using BridaVan.DesignSystem;

namespace BridaVan.DesignSystem
{
    /// <summary>
    /// Holds the shared using directives for the design system's components; the class itself
    /// carries no behavior.
    /// </summary>
    public class _Imports
    {
        protected void Execute() { }

    }
}
