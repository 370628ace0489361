using BridaVan.DeviceManagement.Provisioning;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;

namespace BridaVan.DeviceCenter.Components.ProfileFields;

public partial class IosSimulatorFields : ComponentBase
{
    [Inject] private ProvisioningService Provisioning { get; set; } = null!;

    [Parameter] public string SimName { get; set; } = "bridavan-ios";
    [Parameter] public string DeviceType { get; set; } = "iPhone 15";
    [Parameter] public EventCallback<string> DeviceTypeChanged { get; set; }
    [Parameter] public string Runtime { get; set; } = "";
    [Parameter] public EventCallback<string> RuntimeChanged { get; set; }
    [Parameter] public bool Headless { get; set; }
    [Parameter] public EventCallback<bool> HeadlessChanged { get; set; }
    [Parameter] public string Lifecycle { get; set; } = "Persistent";
    [Parameter] public EventCallback<string> LifecycleChanged { get; set; }

    // Two-way conversion sugar: the inputs bind to the proxies,
    // the proxies notify the parents.
    private bool HeadlessProxy
    {
        get => Headless;
        set => HeadlessChanged.InvokeAsync(value);
    }
    private string LifecycleProxy
    {
        get => Lifecycle;
        set => LifecycleChanged.InvokeAsync(value);
    }

    private IReadOnlyList<IosDeviceType> _deviceTypes = [];
    private IReadOnlyList<IosRuntime> _runtimes = [];
    private bool _loading = true;

    /// <summary>
    /// The first load accepts cached simctl lists; only the refresh button forces a new listing.
    /// </summary>
    protected override Task OnInitializedAsync() => ReloadAsync(forceRefresh: false);

    private Task ReloadAsync() => ReloadAsync(forceRefresh: true);

    private async Task ReloadAsync(bool forceRefresh)
    {
        _loading = true;
        // Render now so the spinner shows and the selects are disabled while simctl is queried.
        StateHasChanged();
        try
        {
            _deviceTypes = await Provisioning.ListIosDeviceTypesAsync(forceRefresh);
            _runtimes = await Provisioning.ListIosRuntimesAsync(forceRefresh);
            // If the chosen device type is gone (simctl list changed), fall back to
            // the first available one so the box can build.
            if (_deviceTypes.Count > 0
                && _deviceTypes.All(d => d.Identifier != DeviceType))
            {
                // An empty list skips this fallback and keeps the current DeviceType.
                await DeviceTypeChanged.InvokeAsync(_deviceTypes[0].Identifier);
            }
        }
        finally
        {
            // Runs even when a listing throws, so the refresh button comes back; the exception
            // still propagates.
            _loading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// A missing value is sent as an empty string, never null.
    /// </summary>
    private Task OnDeviceTypeChanged(ChangeEventArgs e)
        => DeviceTypeChanged.InvokeAsync(e.Value?.ToString() ?? "");

    private Task OnRuntimeChanged(ChangeEventArgs e)
        => RuntimeChanged.InvokeAsync(e.Value?.ToString() ?? "");
}
