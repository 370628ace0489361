using System.Diagnostics;
using System.Net;
using AdvancedSharpAdbClient;
using BridaVan.Tools.Android;
using Xunit;

namespace BridaVan.Tests.Drivers;

/// <summary>The adb bridge against Debian's adb server (the AdvancedSharpAdbClient stand-in speaks its host protocol).</summary>
public class AdbClientBridgeTests
{
    /// <summary>
    /// Loopback port 5037, where the adb server listens by default.
    /// </summary>
    private static readonly EndPoint Server = new IPEndPoint(IPAddress.Loopback, 5037);

    /// <summary>
    /// Every test first makes sure the adb server runs. Output is redirected to keep it out of the
    /// test log.
    /// </summary>
    public AdbClientBridgeTests() =>
        Process.Start(new ProcessStartInfo("adb", "start-server") { RedirectStandardError = true, RedirectStandardOutput = true })!.WaitForExit();

    [Fact]
    public async Task Connects_and_lists_the_servers_devices()
    {
        using var bridge = new AdbClientBridge(Server);
        await bridge.ConnectAsync();
        var psi = new ProcessStartInfo("adb", "devices") { RedirectStandardOutput = true };
        // Skips the "List of devices attached" header, takes the first tab-separated field of each
        // line as the serial, and drops blank lines.
        var listed = Process.Start(psi)!.StandardOutput.ReadToEnd().Split('\n').Skip(1)
            .Select(l => l.Split('\t')[0].Trim()).Where(s => s.Length > 0);
        // Order is ignored on both sides.
        Assert.Equal(listed.Order(), (await bridge.GetDeviceSerialNumbersAsync()).Order());
    }

    [Fact]
    public async Task A_shell_on_an_unknown_device_fails_with_the_servers_message()
    {
        using var bridge = new AdbClientBridge(Server);
        // There is no ConnectAsync first. The shell call alone must surface the server's error
        // naming the serial.
        var error = await Assert.ThrowsAsync<AdbException>(() => bridge.ShellAsync("no-such-device-1", "echo hi"));
        Assert.Contains("no-such-device-1", error.Message);
    }
}
