using Microsoft.AspNetCore.Components;

namespace BridaVan.UI.Components;

public class RedirectTo : ComponentBase
{
    [Inject] NavigationManager Nav { get; set; } = default!;
    [Parameter, EditorRequired] public string Url { get; set; } = "/";

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
    }

    /// <summary>
    /// Navigates once, after the first render; replace keeps this page out of history.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            Nav.NavigateTo(Url, forceLoad:false, replace: true);
        }
    }
}
