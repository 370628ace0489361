using BridaVan.Tools.BridaVanController;
using BridaVan.Tools.Computer;
using Xunit;

namespace BridaVan.Tests.Drivers;

public class ComputerCapabilitiesTests
{
    [Fact]
    public void A_companion_set_gets_a_settling_scroll_right_before_the_screenshot_unless_no_platform()
    {
        // The scroll sits right before the screenshot. With no platform it is left out, and iOS
        // never gets list_displays.
        var ios = ComputerCapabilities.Companion(CompanionPlatform.Ios, TimeSpan.Zero).Select(c => c.Name).ToList();
        Assert.Equal("mouse_scroll", ios[ios.IndexOf("screenshot") - 1]);
        Assert.DoesNotContain("mouse_scroll", ComputerCapabilities.Companion(CompanionPlatform.None, TimeSpan.Zero).Select(c => c.Name));
        Assert.DoesNotContain("list_displays", ios);
    }
}
