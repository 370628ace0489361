using Microsoft.AspNetCore.Components;

namespace BridaVan.TestCenter.Components.Pages.Utils;

/// <summary>
/// Bare utilities root; it only forwards to the tools page and renders nothing itself.
/// </summary>
[Route("/utils")]
public class UtilsIndex : ComponentBase
{
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// Replace keeps the redirect out of browser history, so Back skips the bare root instead of
    /// bouncing forward again.
    /// </summary>
    protected override void OnInitialized() => Navigation.NavigateTo("/utils/tools", forceLoad: false, replace: true);
}
