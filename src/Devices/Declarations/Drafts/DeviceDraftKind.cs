namespace BridaVan.Devices.Declarations.Drafts;

/// <summary>The device kinds the draft editor can author.</summary>
public enum DeviceDraftKind
{
    Computer, WebBrowser, AndroidDevice, AndroidEmulator, IosSimulator, Environment, Companion, RemoteVm,

    // The drafts name some kinds in other words too; each word below is the kind above that it means.
    LocalComputer = Computer,
    Browser = WebBrowser,
    EmulatedDevice = AndroidEmulator,
    SimulatedDevice = IosSimulator,
    CompanionDevice = Companion,
    RemoteDevice = RemoteVm,
    RemoteBridaVanVm = RemoteVm,
}

/// <summary>String name mapping for <see cref="DeviceDraftKind"/>.</summary>
public static class DeviceDraftKinds
{
    /// <summary>
    /// Each enum value needs an entry here, or Name throws KeyNotFoundException for that kind.
    /// </summary>
    private static readonly IReadOnlyDictionary<DeviceDraftKind, string> Names = new Dictionary<DeviceDraftKind, string>
    {
        [DeviceDraftKind.Computer] = "computer",
        [DeviceDraftKind.WebBrowser] = "web_browser",
        [DeviceDraftKind.AndroidDevice] = "android_device",
        [DeviceDraftKind.AndroidEmulator] = "android_emulator",
        [DeviceDraftKind.IosSimulator] = "ios_simulator",
        [DeviceDraftKind.Environment] = "environment",
        [DeviceDraftKind.Companion] = "companion",
        [DeviceDraftKind.RemoteVm] = "remote_vm",
    };

    /// <summary>The kinds the draft editor can author — the forms it renders.</summary>
    public static IReadOnlyList<DeviceDraftKind> Editable { get; } =
    [
        DeviceDraftKind.Computer, DeviceDraftKind.WebBrowser,
        DeviceDraftKind.AndroidDevice, DeviceDraftKind.AndroidEmulator, DeviceDraftKind.IosSimulator,
        DeviceDraftKind.Environment, DeviceDraftKind.Companion,
        DeviceDraftKind.RemoteVm,
    ];

    /// <summary>The canonical name for <paramref name="kind"/>.</summary>
    public static string Name(DeviceDraftKind kind) => Names[kind];

    /// <summary>Parses a kind name (case-insensitive, ignores surrounding whitespace); false if unrecognised.</summary>
    public static bool TryParse(string? name, out DeviceDraftKind kind)
    {
        // A linear scan over eight entries; trimming and ignoring case mean " Web_Browser "
        // matches WebBrowser.
        foreach (var (candidate, text) in Names)
        {
            // A null name never equals any stored text, so null input falls through to false.
            if (string.Equals(text, name?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                kind = candidate;
                return true;
            }
        }

        // The out value must be assigned on failure; Computer is only a placeholder, and callers
        // must check the return value.
        kind = DeviceDraftKind.Computer;
        return false;
    }
}
