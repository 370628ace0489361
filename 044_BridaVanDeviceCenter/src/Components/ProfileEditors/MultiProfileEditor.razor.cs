using BridaVan.DeviceCenter.Components.ProfileFields;
using BridaVan.DeviceManagement;
using BridaVan.Drivers.AgentOS.Profiles;
using BridaVan.Drivers.Multi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.DeviceCenter.Components.ProfileEditors;

/// <summary>
/// Editor for a profile that joins desktop, Android and web surfaces, copying each surface's
/// settings from an existing profile.
/// </summary>
public class MultiProfileEditor : ProfileEditorBase
{
    [Inject] private DeviceProfileService DeviceProfiles { get; set; } = null!;

    private bool _desktop = true;
    private bool _android;
    private bool _web;
    // Which existing profile supplies each surface's settings.
    private string _desktopRef = "";
    private string _androidRef = "";
    private string _webRef = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MultiSurfaceFields>(0);
        builder.AddComponentParameter(1, "Desktop", _desktop);
        builder.AddComponentParameter(2, "DesktopChanged", EventCallback.Factory.Create<bool>(this, v => _desktop = v));
        builder.AddComponentParameter(3, "Android", _android);
        builder.AddComponentParameter(4, "AndroidChanged", EventCallback.Factory.Create<bool>(this, v => _android = v));
        builder.AddComponentParameter(5, "Web", _web);
        builder.AddComponentParameter(6, "WebChanged", EventCallback.Factory.Create<bool>(this, v => _web = v));
        builder.AddComponentParameter(7, "DesktopRef", _desktopRef);
        builder.AddComponentParameter(8, "DesktopRefChanged", EventCallback.Factory.Create<string>(this, v => _desktopRef = v));
        builder.AddComponentParameter(9, "AndroidRef", _androidRef);
        builder.AddComponentParameter(10, "AndroidRefChanged", EventCallback.Factory.Create<string>(this, v => _androidRef = v));
        builder.AddComponentParameter(11, "WebRef", _webRef);
        builder.AddComponentParameter(12, "WebRefChanged", EventCallback.Factory.Create<string>(this, v => _webRef = v));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        if (Initial is MultiSurfaceProfile m)
        {
            _desktop = m.IncludeDesktop;
            // Android has no include flag on the profile, so a non-empty serial marks it as
            // included.
            _android = m.AndroidSerial.Length > 0;
            _web = m.IncludeWeb;
            // Point each reference at the existing profile whose settings this profile holds.
            _desktopRef = DeviceProfiles.Profiles.OfType<AgentOSStandaloneProfile>().FirstOrDefault(p =>
                p.Host == m.DesktopHost && p.Port == m.DesktopPort && (p.Display.Id ?? 1) == m.DesktopDisplay)?.Id ?? "";
            _androidRef = DeviceProfiles.Profiles.OfType<Drivers.Android.AndroidDeviceProfile>()
                .FirstOrDefault(p => p.Serial == m.AndroidSerial)?.Id ?? "";
            _webRef = DeviceProfiles.Profiles.OfType<Drivers.Web.WebBrowserProfile>().FirstOrDefault(p =>
                p.Browser == m.Browser && p.Headless == m.Headless && p.StartUrl == m.StartUrl)?.Id ?? "";
        }
    }

    public override ProfileBuildResult Build(string id, string name, string description, string devicePrompt)
    {
        // Example: desktop and web picked gives 2 and passes; web alone gives 1 and fails.
        int picked = (_desktop ? 1 : 0) + (_android ? 1 : 0) + (_web ? 1 : 0);
        if (picked < 2) return ProfileBuildResult.Fail("Pick at least two surfaces.");
        // With two or more picked, this only rejects the case where web is the sole remaining
        // choice, so web must pair with desktop or Android.
        if (!_desktop && !_android)
            return ProfileBuildResult.Fail("Include the desktop or an Android device (web-only is just a Web browser profile).");

        // When the chosen reference is blank or no longer matches, the first profile of that kind
        // is used instead.
        var desktop = _desktop
            ? DeviceProfiles.Profiles.OfType<AgentOSStandaloneProfile>().FirstOrDefault(p => p.Id == _desktopRef)
              ?? DeviceProfiles.Profiles.OfType<AgentOSStandaloneProfile>().FirstOrDefault()
            : null;
        var android = _android
            ? DeviceProfiles.Profiles.OfType<Drivers.Android.AndroidDeviceProfile>().FirstOrDefault(p => p.Id == _androidRef)
              ?? DeviceProfiles.Profiles.OfType<Drivers.Android.AndroidDeviceProfile>().FirstOrDefault()
            : null;
        var web = _web
            ? DeviceProfiles.Profiles.OfType<Drivers.Web.WebBrowserProfile>().FirstOrDefault(p => p.Id == _webRef)
              ?? DeviceProfiles.Profiles.OfType<Drivers.Web.WebBrowserProfile>().FirstOrDefault()
            : null;
        // Each selected surface needs at least one profile of its kind; an unselected surface is
        // never checked.
        if (_desktop && desktop is null) return ProfileBuildResult.Fail("No desktop (agent-os) profile to build from.");
        if (_android && android is null) return ProfileBuildResult.Fail("No Android profile to build from.");
        if (_web && web is null) return ProfileBuildResult.Fail("No Web browser profile to build from.");

        // Names of the source profiles, in desktop, Android, web order, skipping those not
        // included.
        var parts = new[] { desktop?.Name, android?.Name, web?.Name }.Where(n => n != null);
        var profile = new MultiSurfaceProfile
        {
            Id = id, Name = name,
            Description = string.IsNullOrWhiteSpace(description) ? string.Join(" + ", parts) : description.Trim(),
            DevicePrompt = Trimmed(devicePrompt),
            Icon = Icon("layers"),
            IncludeDesktop = _desktop,
            DesktopDisplay = desktop?.Display.Id ?? 1,
            DesktopHost = desktop?.Host ?? "localhost",
            DesktopPort = desktop?.Port ?? 23000,
            AndroidSerial = android?.Serial ?? "",
            IncludeWeb = _web,
            Browser = web?.Browser ?? "chromium",
            Headless = web?.Headless ?? false,
            StartUrl = web?.StartUrl ?? "",
        };
        return ProfileBuildResult.Ok(profile);
    }
}
