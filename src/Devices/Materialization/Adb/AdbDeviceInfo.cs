namespace BridaVan.Devices.Materialization.Adb;

public sealed record AdbDeviceInfo(
    string Serial,
    AdbDeviceState State,
    string? Product,
    string? Model,
    string? Device,
    string? TransportId)
{
  public bool IsWireless => IsWirelessSerial(Serial);

  /// <summary>
  /// Whether a serial names an adb daemon reached over the network rather than over a host link.
  /// </summary>
  public static bool IsWirelessSerial(string serial)
  {
    // A colon marks a host:port serial, and the mDNS marker marks a TLS-paired device.
    return serial.Contains(':') || serial.Contains("._adb-tls-connect.", StringComparison.Ordinal);
  }

  /// <summary>
  /// Falls back to the serial when no model is reported.
  /// </summary>
  public string DisplayName => Model?.Replace('_', ' ') ?? Serial;
}
