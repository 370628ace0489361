namespace BridaVan.Devices.Materialization.Adb;

/// <summary>What a connected device tells about itself (getprop, wm size, dumpsys battery); null where it did not say.</summary>
public sealed record AdbDeviceDetails(
    string Serial,
    string? Manufacturer,
    string? Model,
    string? AndroidVersion,
    string? SdkLevel,
    string? Resolution,
    string? Abi,
    string? BuildId,
    int? BatteryLevel);
