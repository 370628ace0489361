using BridaVan.Devices.Materialization.Adb;
using Xunit;

namespace BridaVan.Tests.Devices;

public class AdbServiceTests
{
    private const string DebianAdb = "/usr/bin/adb";

    [Fact]
    public void Parses_adb_devices_l_into_devices_with_their_states_and_properties()
    {
        // adb's daemon start-up lines come before the header and must not be read as devices.
        const string output = """
            * daemon not running; starting now at tcp:5037
            * daemon started successfully
            List of devices attached
            emulator-5554          device product:sdk_gphone64_x86_64 model:sdk_gphone64_x86_64 device:emu64xa transport_id:1
            R58M123ABC             unauthorized usb:1-1 transport_id:2
            192.168.1.5:5555       offline transport_id:3
            0123456789ABCDEF       no permissions (user in plugdev group; are your udev rules wrong?); see [http://developer.android.com/tools/device.html] usb:1-2 transport_id:4
            XYZ                    recovery transport_id:5

            """;

        var devices = AdbService.ParseDevices(output);

        // Exactly the five device lines are kept; the header, daemon notes and the blank line are
        // skipped.
        Assert.Equal(["emulator-5554", "R58M123ABC", "192.168.1.5:5555", "0123456789ABCDEF", "XYZ"], devices.Select(d => d.Serial));
        // "no permissions" spans several words and a parenthesis; an unrecognized state like
        // "recovery" becomes Unknown.
        Assert.Equal(
            [AdbDeviceState.Device, AdbDeviceState.Unauthorized, AdbDeviceState.Offline, AdbDeviceState.NoPermissions, AdbDeviceState.Unknown],
            devices.Select(d => d.State));
        var emulator = devices[0];
        Assert.Equal(("sdk_gphone64_x86_64", "sdk_gphone64_x86_64", "emu64xa", "1"), (emulator.Product, emulator.Model, emulator.Device, emulator.TransportId));
        // The display name is the model with underscores turned into spaces.
        Assert.Equal("sdk gphone64 x86 64", emulator.DisplayName);
        // A host:port serial marks a wireless device.
        Assert.True(devices[2].IsWireless);
        // transport_id is still found after the long no-permissions text.
        Assert.Equal("4", devices[3].TransportId);
    }

    [Fact]
    public async Task Lists_the_devices_of_the_real_adb_server_and_reports_a_refused_connect()
    {
        if (!File.Exists(DebianAdb))
        {
            return; // Debian's adb (.ci/apt-packages) is what this runs against.
        }

        var adb = new AdbService(() => DebianAdb);

        Assert.True(await adb.IsAvailableAsync());
        var devices = await adb.ListDevicesAsync();
        Assert.All(devices, d => Assert.False(string.IsNullOrWhiteSpace(d.Serial)));

        // adb exits with 0 even when it cannot connect: the service reads its words.
        var (ok, output) = await adb.ConnectAsync("127.0.0.1:1");
        Assert.False(ok);
        // The output kept for the caller names the address that was refused.
        Assert.Contains("127.0.0.1:1", output);
    }

    [Fact]
    public async Task Without_adb_it_is_unavailable_and_listing_names_the_missing_tool()
    {
        // A path provider returning null means adb is absent.
        var adb = new AdbService(() => null);

        Assert.False(await adb.IsAvailableAsync());
        // Listing without adb throws rather than returning an empty list.
        await Assert.ThrowsAsync<BridaVan.Devices.Declarations.Provisioning.ToolMissingException>(() => adb.ListDevicesAsync());
    }
}
