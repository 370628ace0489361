namespace BridaVan.Drivers.Ios;

/// <summary>Connects to an <c>idb_companion</c> serving the simulator, or —
/// with <see cref="Managed"/> — starts one per device and tears it down on
/// destroy.</summary>
public sealed class IosSimulatorProfile : DeviceProfile
{
    /// <summary>
    /// Host and Port are used only when Managed is false; a managed device reports its started
    /// companion's endpoint instead.
    /// </summary>
    public string Host { get; init; } = "localhost";
    public int Port { get; init; } = 10882;
    /// <summary>Start + own an <c>idb_companion</c> for the device identified
    /// by <see cref="Udid"/> and connect to it.</summary>
    public bool Managed { get; init; }

    /// <summary>The UDID of the device to host when <see cref="Managed"/>.
    /// Each managed device gets its own companion.</summary>
    public string Udid { get; init; } = "";
}
