using BridaVan.DeviceManagement;
using BridaVan.DeviceCenter.Services;
using BridaVan.Drivers.Ios;
using BridaVan.Tools.Ios;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DeviceCenter.Components;

/// <summary>
/// The Sources-page "iOS simulators" block: a refresh control + the running booted simulators as
/// <see cref="IosSimulatorCard"/> cards (profiles are promoted manually, per card). Renders nothing on
/// non-macOS hosts; shows a "install idb_companion" hint when the companion isn't installed.
/// </summary>
public class IosSimulatorsSection : ComponentBase, IDisposable
{
    [Inject] private ToastService ToastService { get; set; } = null!;
    [Inject] private ProjectProfileBinder ProfileBinder { get; set; } = null!;
    [Inject] private DeviceProfileService DeviceProfiles { get; set; } = null!;

    private IReadOnlyList<IdbTarget> _booted = Array.Empty<IdbTarget>();
    private bool _refreshing;
    private bool _busy;
    private bool _available;
    private bool _checked;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // On any other OS nothing is emitted at all, because the companion is only probed on
        // macOS.
        if (System.OperatingSystem.IsMacOS())
        {
            builder.OpenElement(0, "section");
            builder.AddAttribute(1, "class", "flex flex-col gap-2");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "flex items-center gap-2");
            builder.AddMarkupContent(4, "<h2 class=\"text-xs font-medium uppercase tracking-wide text-muted-foreground\">iOS simulators</h2>");
            // The refresh control appears only after the companion is confirmed present; before
            // the check finishes, _available is still false.
            if (_available)
            {
                builder.OpenElement(5, "button");
                builder.AddAttribute(6, "title", "Refresh simulator list");
                builder.AddAttribute(7, "aria-label", "Refresh simulator list");
                builder.AddAttribute(8, "disabled", _refreshing);
                builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
                builder.AddAttribute(10, "class", "p-1 rounded-md hover:bg-muted disabled:opacity-50");
                builder.OpenComponent<LucideIcon>(11);
                builder.AddComponentParameter(12, "Name", "refresh-cw");
                builder.AddComponentParameter(13, "Size", 13);
                builder.AddComponentParameter(14, "Class", "text-muted-foreground " + (_refreshing ? "animate-spin" : ""));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();

            // The order of checks matters: "not yet checked" comes first, so the missing-tool hint
            // never flashes while the probe is still running.
            if (!_checked)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "flex items-center gap-3 px-3 py-2 rounded-md border border-dashed text-sm text-muted-foreground");
                builder.OpenComponent<LucideIcon>(17);
                builder.AddComponentParameter(18, "Name", "loader-2");
                builder.AddComponentParameter(19, "Size", 14);
                builder.AddComponentParameter(20, "Class", "animate-spin");
                builder.CloseComponent();
                builder.AddMarkupContent(21, "\n                ");
                builder.AddMarkupContent(22, "<span>Checking for idb_companion…</span>");
                builder.CloseElement();
            }
            else if (!_available)
            {
                builder.OpenComponent<IdbCompanionMissingHint>(23);
                builder.CloseComponent();
            }
            else if (_booted.Count == 0)
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "px-3 py-6 rounded-md border border-dashed text-center text-sm text-muted-foreground");
                // With an empty list, the text shows whether a scan is still in flight or has come
                // back empty.
                builder.AddContent(26, _refreshing ? "Scanning for booted simulators…" : "No booted iOS simulators — start one in Simulator.app (or `xcrun simctl boot <udid>`), then refresh.");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "flex flex-wrap gap-3");
                foreach (var c in _booted)
                {
                    builder.OpenComponent<IosSimulatorCard>(29);
                    builder.AddComponentParameter(30, "Target", c);
                    builder.AddComponentParameter(31, "HasProfile", HasIosProfile(c.Udid));
                    // Saving is blocked while another add is running, or when the binder has no
                    // project it can write to.
                    builder.AddComponentParameter(32, "Disabled", _busy || !ProfileBinder.CanPersist);
                    // Every card shares the same handler, and the target that was clicked comes
                    // back as the argument.
                    builder.AddComponentParameter(33, "OnAddProfile", EventCallback.Factory.Create<IdbTarget>(this, AddProfileAsync));
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }

    /// <summary>
    /// The subscription lets profiles added elsewhere flip a card's "profile added" state; Dispose
    /// removes it so the service does not keep a disposed component alive.
    /// </summary>
    protected override void OnInitialized() => DeviceProfiles.Changed += OnProfilesChanged;

    protected override async Task OnInitializedAsync()
    {
        // Exits before the probe, so a non-mac host never touches the companion and _checked stays
        // false; nothing renders there anyway.
        if (!OperatingSystem.IsMacOS()) return; // Components won't render here regardless
        try
        {
            // Probing the companion binary can touch the disk — keep it off the UI thread.
            _available = await Task.Run(() => IdbCompanion.IsAvailable);
        }
        catch
        {
            // A probe that throws is treated the same as a missing companion, so the user sees the
            // install hint instead of an error.
            _available = false;
        }
        _checked = true;
        // Renders right away so the spinner gives way to the hint or list before the first scan
        // starts.
        StateHasChanged();
        if (_available) await RefreshAsync();
    }

    public void Dispose() => DeviceProfiles.Changed -= OnProfilesChanged;

    /// <summary>
    /// Changed may be raised off the renderer's sync context, so the re-render is marshalled
    /// through InvokeAsync.
    /// </summary>
    private void OnProfilesChanged() => InvokeAsync(StateHasChanged);

    private async Task RefreshAsync()
    {
        _refreshing = true;
        StateHasChanged();
        try
        {
            var targets = await IdbCompanion.ListTargetsAsync();
            // Only booted simulators are kept, so physical devices and shutdown simulators never
            // get a card.
            _booted = targets.Where(t => t.IsSimulator && t.IsBooted).ToList();
        }
        catch (Exception ex)
        {
            // If listing fails, the previous list is kept and only a toast reports the problem.
            ToastService.Error(ex.Message, "Couldn't list iOS simulators");
        }
        finally
        {
            // Cleared in finally so the refresh button and spinner recover even after a failure.
            _refreshing = false;
            StateHasChanged();
        }
    }

    private bool HasIosProfile(string udid) =>
        DeviceProfiles.Profiles.OfType<IosSimulatorProfile>().Any(p => p.Udid == udid);

    private async Task AddProfileAsync(IdbTarget t)
    {
        // Setting busy before any await disables every card's button, preventing a second add
        // while this one is in flight.
        _busy = true;
        StateHasChanged();

        // Stable id from the UDID (name collisions are the edit flow's job, not this card's).
        var baseId = "ios-" + new string(t.Udid.Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray()).Trim('-');
        // Appends -1, -2, … until the id is unused; for a UDID like "AB12-CD", baseId is
        // "ios-ab12-cd", and if that is taken the result is "ios-ab12-cd-1".
        var id = baseId;
        for (var n = 1; DeviceProfiles.Profiles.Any(p => p.Id == id); n++)
            id = $"{baseId}-{n}";

        var profile = new IosSimulatorProfile
        {
            Id = id,
            Name = t.Name,
            Description = $"iOS simulator ({t.OsVersion}) via managed idb_companion",
            Icon = "tablet-smartphone",
            Udid = t.Udid,
            Managed = true
        };
        try
        {
            // The binder persists the profile into the active project; the card's state comes from
            // DeviceProfiles, so it updates through the Changed event rather than here.
            await ProfileBinder.AddAsync(profile);
            ToastService.Success($"Added iOS simulator profile '{profile.Name}'.");
        }
        catch (Exception ex)
        {
            ToastService.Error(ex.Message, "Couldn't add iOS simulator profile");
        }
        finally
        {
            // Reset in finally so a failed save does not leave every card disabled.
            _busy = false;
            StateHasChanged();
        }
    }
}
