using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Services;
using BridaVan.Shared;
using BridaVan.TestCenter.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Devices.DeviceCenter.Components;

/// <summary>
/// The from-this-machine part of the "new instance" dialog for iOS: one click
/// adds a simulator that is already on this Mac.
/// </summary>
public partial class IosExistingSimulatorsPanel : ComponentBase
{
    [Parameter] public EventCallback<InstanceCandidate> OnPick { get; set; }
    [Parameter] public bool Busy { get; set; }
    [Inject] private IServiceProvider Sp { get; set; } = default!;

    /// <summary>
    /// Both services are optional; when MaterializationService is missing the panel renders nothing
    /// and never searches.
    /// </summary>
    private MaterializationService? _materialization;
    private DeviceProfileService? _profiles;

    private readonly LoopHandlers _loop = new();

    private IReadOnlyList<InstanceCandidate> _simulators = [];
    private string? _failure;
    private bool _searching;

    protected override Task OnInitializedAsync()
    {
        // GetService rather than required injection, so hosts without these services still render
        // the dialog.
        _materialization = Sp.GetService<MaterializationService>();
        _profiles = Sp.GetService<DeviceProfileService>();
        return DiscoverAsync();
    }

    private async Task DiscoverAsync()
    {
        // Guards against a second search while one runs, since the refresh button and
        // initialization can overlap.
        if (_materialization is null || _searching)
            return;
        _searching = true;
        try
        {
            var profiles = _profiles?.Profiles.OfType<DeviceProfile>().ToList() ?? [];
            var found = await _materialization.DiscoverInstanceCandidatesAsync(profiles);
            // Only candidates from the "ios" source are kept; other sources' results and failures
            // are ignored here.
            _simulators = [.. found.Found.Where(c => c.Source == "ios")];
            _failure = found.Failed.FirstOrDefault(f => f.DiscoveryId == "ios")?.Reason;
        }
        catch (Exception ex) when (ex.Tolerates())
        {
            // A tolerated exception shows as the failure message, and the previous simulator list
            // stays as it was.
            _failure = ex.Message;
        }
        finally
        {
            _searching = false;
        }
    }

    private Task PickAsync(InstanceCandidate simulator) => OnPick.InvokeAsync(simulator);
}
