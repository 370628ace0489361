using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Services;
using BridaVan.Devices.Setup.Browser;
using BridaVan.Devices.Setup.Ios;
using BridaVan.Tools.Web;
using Xunit;

namespace BridaVan.Tests.Devices;

public class SetupServiceTests
{
    [Fact]
    public async Task Reports_Xcode_off_macOS_as_unsupported_with_its_steps_and_refuses_it()
    {
        // isMacOS is forced false, so the result is the same on every host.
        using var service = new SetupService([new XcodeSetup(isMacOS: () => false)]);

        // Statuses are read once before Find is inspected.
        await SetupService.ReadEachAsync(service.GetSetups());
        var xcode = service.Find(XcodeSetup.Id)!;

        var status = Assert.IsType<SetupStatus.Unsupported>(xcode.Status);
        Assert.Equal(["macOS", "Install Xcode from the App Store", "Select Xcode and accept its license"], status.Prerequisites.Select(p => p.Label));
        // Off macOS, not even the first step counts as fulfilled.
        Assert.All(status.Prerequisites, p => Assert.False(p.IsFulfilled));
        Assert.Equal("macOS", status.Reason);
        var refused = await Assert.ThrowsAsync<ToolMissingException>(() => SetupService.RequirePresentAsync([xcode]));
        Assert.Contains("This computer cannot have it.", refused.Message);
    }

    [Fact]
    public async Task A_missing_browser_build_asks_for_set_up_and_an_installed_one_is_present()
    {
        var installed = false;
        // isInstalled reads the captured flag at each check, so flipping it changes the next
        // status.
        var browser = new BrowserSetup(WebBrowserType.Firefox, isInstalled: (_, _) => Task.FromResult(installed));
        using var service = new SetupService([browser]);
        var changes = 0;
        service.Changed += () => changes++;

        var missing = await Assert.ThrowsAsync<ToolMissingException>(() => SetupService.RequirePresentAsync(service.GetSetups()));
        Assert.IsType<SetupStatus.Missing>(browser.Status);
        Assert.Contains("Press Set up on the device", missing.Message);

        installed = true;
        await SetupService.RequirePresentAsync(service.GetSetups());
        Assert.IsType<SetupStatus.Present>(browser.Status);
        // A status change must raise Changed at least once.
        Assert.True(changes > 0);
    }
}
