using BridaVan.Devices.DeviceCenter.Components;
using BridaVan.Devices.Materialization.Adb;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BridaVan.Tests.DeviceCenter;

/// <summary>The Android connection panel (the device editor's Connection tab) rendered to HTML, over an adb that runs and lists no phone.</summary>
public sealed class AndroidConnectPanelTests
{
    [Fact]
    public async Task The_wireless_form_carries_its_submit_handler_not_a_literal_attribute()
    {
        await using var services = StaticRender.Services("/devices")
            .AddSingleton(new AdbService(() => "/bin/true"))
            .BuildServiceProvider();

        var html = await StaticRender.HtmlAsync<AndroidConnectPanel>(services);

        Assert.Contains("Connect a phone over Wi-Fi", html);
        // The handler leaves no attribute of its own in the markup; one named "@onsubmit" is what WebKit refuses.
        Assert.Contains("<form class=\"flex items-center gap-2\"", html);
        Assert.DoesNotContain("@onsubmit", html);
    }
}
