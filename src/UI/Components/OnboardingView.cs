using System;
using System.Threading.Tasks;
using BridaVan.UI.Services;
using Microsoft.AspNetCore.Components;

namespace BridaVan.UI.Components;

/// <summary>
/// Renders <see cref="Onboarded"/> once the runtime's onboarding is complete,
/// otherwise <see cref="NotOnboarded"/>.
/// </summary>
public class OnboardingView : ComponentBase
{
    [Inject] private OnboardingState Onboarding { get; set; }

    [Parameter] public RenderFragment Onboarded { get; set; }

    [Parameter] public RenderFragment NotOnboarded { get; set; }

    private bool _checked;
    private bool _onboarded;

    /// <summary>
    /// Checked once per instance; a later completion shows only after the component is recreated.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _onboarded = await Onboarding.IsCompletedAsync();
        // Set after the await so neither fragment renders before the result is known.
        _checked = true;
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (_checked)
        {
            __builder.AddContent(0, _onboarded ? Onboarded : NotOnboarded);
        }
    }
}
