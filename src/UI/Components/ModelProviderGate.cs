using System;
using System.Threading.Tasks;
using BridaVan.Shared;
using BridaVan.Shared.Entitlements;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.UI.Components;

/// <summary>
/// Gates its content on a model provider being configured *and* validated.
/// </summary>
public class ModelProviderGate : ComponentBase, IDisposable
{
    [Parameter] public RenderFragment Configured { get; set; }

    [Parameter] public RenderFragment NotConfigured { get; set; }

    [Inject] private IServiceProvider Sp { get; set; }

    private EntitlementService _entitlement;

    private bool _checked;
    private bool _ready;

    protected override void OnInitialized()
    {
        // GetService yields null when the service is unregistered, so the gate still works in
        // hosts without it.
        _entitlement = Sp.GetService<EntitlementService>();

        if (_entitlement is not null)
        {
            _entitlement.OnChange += OnEntitlementChanged;
        }
    }

    protected override async Task OnInitializedAsync()
    {
        await EvaluateAsync();
    }

    private async Task EvaluateAsync()
    {
        // Defaults to ready, so content is only withheld for a license whose provider is unset or
        // unvalidated.
        _ready = true;

        var granted = _entitlement?.Current is LicenseEntitlement;

        if (granted)
        {
            var config = Sp.GetService<ModelProviderConfig>();

            if (config is not null)
            {
                var settings = await config.ReadAsync();
                _ready = settings.Provider != ModelProvider.None && settings.Validated;
            }
        }

        // Set after the await so nothing renders until the first result is known.
        _checked = true;
    }

    private void OnEntitlementChanged()
    {
        // The change event can fire off the renderer's context; InvokeAsync marshals onto it.
        _ = InvokeAsync(async () =>
        {
            await EvaluateAsync();
            StateHasChanged();
        });
    }

    public void Dispose()
    {
        if (_entitlement is not null)
        {
            // Unsubscribe so the longer-lived service stops calling a disposed component.
            _entitlement.OnChange -= OnEntitlementChanged;
        }
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (_checked)
        {
            __builder.AddContent(0, _ready ? Configured : NotConfigured);
        }
    }
}
