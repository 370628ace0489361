using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Devices.DeviceCenter.Services;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Services;
using BridaVan.Shared;
using BridaVan.TestCenter.Components;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;

namespace BridaVan.Devices.DeviceCenter.Components;

/// <summary>
/// What can be brought in that this project does not list yet.
///
/// Three sources are asked: Android emulators on the machine, phones on adb, and virtual machines in the IDP
/// account. Offering one is writing its device entry into the project. What a source could not look at is
/// still said back, together with the reason.
/// </summary>
public partial class DiscoveredSection : IDisposable
{
    [Inject] private ToastService ToastService { get; set; } = null!;
    [Inject] private MaterializationService Materialization { get; set; } = null!;
    [Inject] private ProjectProfileBinder ProfileBinder { get; set; } = null!;
    [Inject] private DeviceProfileService DeviceProfiles { get; set; } = null!;

    private readonly LoopHandlers _loop = new();

    private IReadOnlyList<InstanceCandidate> _candidates = Array.Empty<InstanceCandidate>();
    private IReadOnlyList<DiscoveryFailure> _failures = Array.Empty<DiscoveryFailure>();
    private bool _searching;
    private string? _adopting;
    private int _profileCount;

    protected override void OnInitialized()
    {
        // The picker is filtered against the project's devices, so a device that is added or removed
        // while this is on screen has made the list wrong.
        _profileCount = DeviceProfiles.Profiles.Count;
        // This subscription is paired with the removal in Dispose. Without that removal, the
        // service would keep this component alive and keep calling it.
        DeviceProfiles.Changed += OnProfilesChanged;
    }

    protected override Task OnInitializedAsync() => DiscoverAsync();

    public void Dispose() => DeviceProfiles.Changed -= OnProfilesChanged;

    private void OnProfilesChanged()
    {
        // Only a change in the number of devices asks for a new search; the work is marshalled onto
        // the component's dispatcher because the event may come from anywhere.
        _ = InvokeAsync(async () =>
        {
            // Only the count is compared, so removing one device and adding another in the same
            // step leaves the list as it is.
            if (DeviceProfiles.Profiles.Count == _profileCount)
            {
                return;
            }

            _profileCount = DeviceProfiles.Profiles.Count;
            await DiscoverAsync();
        });
    }

    private async Task DiscoverAsync()
    {
        // A second request while a search is running is dropped, not queued.
        if (_searching)
        {
            return;
        }

        _searching = true;
        // This renders the spinner and disables the button before the first await.
        StateHasChanged();
        try
        {
            var result = await Materialization.DiscoverInstanceCandidatesAsync(DeviceProfiles.Profiles.OfType<DeviceProfile>().ToList());
            _candidates = result.Found.Where(c => ListedHere(c.Source)).ToList();
            _failures = result.Failed.Where(f => ListedHere(f.DiscoveryId)).ToList();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // On failure the previous candidates and failures stay on screen.
            ToastService.Error(ex.Message, "Couldn't look for devices");
        }
        finally
        {
            _searching = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Whether a provider's findings and problems are shown in this section; iOS ones are not.
    /// </summary>
    internal static bool ListedHere(string discoveryId) => discoveryId != "ios";

    private async Task AdoptAsync(InstanceCandidate candidate)
    {
        // While this is set, every Adopt button is disabled, so only one adoption runs at a time.
        _adopting = candidate.Handle;
        StateHasChanged();
        try
        {
            var adopted = await Materialization.AddDiscoveredDeviceAsync(candidate, UniqueId(candidate), p => ProfileBinder.AddAsync(p));
            // The adopted row is dropped straight away. The new profile also changes the device
            // count, which starts a fresh search through OnProfilesChanged.
            _candidates = _candidates.Where(c => c != candidate).ToList();
            ToastService.Success($"Adopted '{adopted.Name}' as a device.");
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, $"Couldn't adopt '{candidate.Name}'");
        }
        finally
        {
            _adopting = null;
            StateHasChanged();
        }
    }

    private string? AdoptBlockedReason(InstanceCandidate candidate)
    {
        // This check comes first, so with no project open its message wins over a busy adoption or
        // the candidate's own blocker.
        if (!ProfileBinder.CanPersist)
        {
            return "Open a project to add devices";
        }

        return _adopting != null ? "Wait for the current adoption to finish" : candidate.Blocker;
    }

    private static string AdoptHint(InstanceCandidate candidate) => candidate.TakesLease
        ? "Add it as a device. BridaVan Desktop can start and stop it, and never deletes it."
        : "Add it as a device.";

    /// <summary>
    /// The next free id for the kind of thing being adopted, so several of one model do not collide.
    /// </summary>
    private string UniqueId(InstanceCandidate candidate)
    {
        // Each non-letter, non-digit character becomes '-' and only the ends are trimmed, so
        // "Pixel 7 Pro" gives "pixel-7-pro" and "A  B" keeps both dashes as "a--b". Lowercasing is
        // invariant, so the id does not depend on the machine's culture.
        var slug = new string(candidate.Name.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray()).Trim('-');
        // A name with no letters or digits leaves an empty slug, and the bare kind is used as the
        // id. For example, kind "agent-os" with name "Ubuntu 24" gives "agent-os-ubuntu-24".
        var baseId = slug.Length > 0 ? $"{candidate.Kind}-{slug}" : candidate.Kind;
        // The comparison is ordinal, so ids that differ only in case count as different and do not
        // block each other.
        var taken = DeviceProfiles.Profiles.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);

        if (!taken.Contains(baseId))
        {
            return baseId;
        }

        // One more number is tried than there are ids taken, so a free one is always found.
        return Enumerable.Range(2, taken.Count + 1).Select(n => $"{baseId}-{n}").First(id => !taken.Contains(id));
    }

    /// <summary>
    /// What one provider looks for, in words somebody who never opened this page can picture.
    /// </summary>
    private static string LookedFor(string discoveryId) => discoveryId switch
    {
        "android" => "Android emulators",
        "adb" => "phones on adb",
        "idp" => "VMs in your IDP account",
        _ => discoveryId,
    };

    /// <summary>
    /// Any kind not listed here gets the phone icon.
    /// </summary>
    private static string IconFor(InstanceCandidate candidate) => candidate.Kind switch
    {
        "agent-os" => "server",
        "ios" => "tablet-smartphone",
        _ => "smartphone",
    };

    private string EmptyText() => _searching
        ? "Looking for devices…"
        : "Nothing found that is not already a device here. Plug in a phone or start an emulator, then look again.";
}
