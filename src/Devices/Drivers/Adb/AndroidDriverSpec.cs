using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Drivers.Adb;

/// <summary>
/// The Android driver spec: gives the driver a registered kind, so a profile
/// can carry one. It needs no settings of its own.
/// </summary>
[SpecKind("android")]
public sealed record AndroidDriverSpec : DriverSpec;
