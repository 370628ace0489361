using System.Collections.Generic;
using System.Linq;
using BridaVan.Devices.DeviceCenter.Components.ProfileEditors;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Services;
using BridaVan.Shared.Onboarding;

namespace BridaVan.Devices.Profiles;

public static class TemplateDevices
{
    // The web browser profile's kind and id.
    public const string WebProfileId = "web-browser";

    // Orders the profiles offered for the picked test targets: the leading target's, the web browser's, the picked
    // targets', then desktop, Android and iOS, and after them the remaining suggestions.
    public static List<DeviceProfile> Order(
        IReadOnlyList<TestTarget> picked, IReadOnlyList<DeviceProfile> suggested)
    {
        // Browser and desktop always have a profile; desktop is the first default profile. Android
        // and iOS get one only when a suggestion of that kind exists, and only the first of each.
        var byTarget = new Dictionary<TestTarget, DeviceProfile>
        {
            [TestTarget.Web] = WebBrowser(),
            [TestTarget.Desktop] = DeviceProfileService.DefaultProfiles().OfType<DeviceProfile>().First()
        };
        if (suggested.FirstOrDefault(p => p.Kind == "android") is { } android)
        {
            byTarget[TestTarget.Android] = android;
        }
        if (suggested.FirstOrDefault(p => p.Kind == "ios") is { } ios)
        {
            byTarget[TestTarget.Ios] = ios;
        }

        // A run that asked for the desktop leads with it; any other leads with the browser.
        var first = picked.Contains(TestTarget.Desktop) ? TestTarget.Desktop : TestTarget.Web;
        // The fixed targets after the picked ones place desktop, Android and iOS even when not
        // picked. Browser appears twice so that it comes second after a desktop lead.
        IEnumerable<TestTarget> order =
        [
            first,
            TestTarget.Web,
            .. picked,
            TestTarget.Desktop,
            TestTarget.Android,
            TestTarget.Ios
        ];
        // Targets without a profile are dropped, and Distinct keeps each target at its first
        // position.
        var byKind = order.Where(byTarget.ContainsKey).Distinct().Select(t => byTarget[t]).ToList();

        // The built browser and desktop profiles are new instances, so a suggested profile equal
        // in kind is still appended unless equality is by value; Android and iOS suggestions are
        // taken from the list and so are not repeated.
        return [.. byKind, .. suggested.Where(p => !byKind.Contains(p))];
    }

    public static DeviceProfile WebBrowser() => new()
    {
        Kind = WebProfileId,
        Id = WebProfileId,
        Name = "Web browser",
        Description = "A Chromium window on this computer.",
        Icon = "globe",
        Client = new WebClientSpec("chromium", false, DeviceDrafts.DefaultDownloadDirectory, StartUrl: "https://www.vendor-home.example")
    };
}
