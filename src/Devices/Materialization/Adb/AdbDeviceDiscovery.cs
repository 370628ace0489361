using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Setup.Android;

namespace BridaVan.Devices.Materialization.Adb;

/// <summary>
/// Finds the Android phones adb sees (USB or wireless). Emulators are left to the emulator
/// provisioner; a phone that is not usable yet is offered with the reason as its blocker.
/// </summary>
public sealed class AdbDeviceDiscovery(AdbService adb, AndroidPlatformToolsSetup platformTools) : IInstanceDiscovery
{
    private const string Kind = "android";

    public string DiscoveryId => "adb";

    /// <summary>
    /// The platform tools setup must be in place before adb can be used.
    /// </summary>
    public IReadOnlyList<ISetup> Needs => [platformTools];

    public async Task<IReadOnlyList<InstanceCandidate>> DiscoverInstanceCandidatesAsync(CancellationToken cancellationToken = default)
    {
        // Without adb nothing is listed, rather than failing.
        if (!await adb.IsAvailableAsync(cancellationToken))
            return [];

        return
        [
            .. (await adb.ListDevicesAsync(cancellationToken))
                .Where(d => RunningEmulator.ConsolePortOf(d.Serial) is null)
                .Select(d => new InstanceCandidate(
                    DiscoveryId,
                    d.Serial,
                    d.DisplayName,
                    Kind,
                    Detail: $"Android phone · {(d.IsWireless ? "wireless" : "USB")}",
                    Blocker: d.State switch
                    {
                        AdbDeviceState.Device => null,
                        AdbDeviceState.Unauthorized => "Accept the debugging prompt on the phone.",
                        AdbDeviceState.Offline => "The phone is offline: wake it up.",
                        AdbDeviceState.NoPermissions => "This user may not open the phone over USB (check the udev rules).",
                        _ => "The phone is not ready for adb.",
                    })),
        ];
    }

    public Task<DeviceProfile> BuildDeviceProfileAsync(InstanceCandidate candidate, string profileId, CancellationToken cancellationToken = default)
        => Task.FromResult(new DeviceProfile
        {
            Kind = Kind,
            Id = profileId,
            Name = candidate.Name,
            Icon = "smartphone",
            Client = new AndroidClientSpec(candidate.Handle),
        });
}
