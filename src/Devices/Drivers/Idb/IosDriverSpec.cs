using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Drivers.Idb;

/// <summary>
///     An iPhone (or iPad / simulator), declared independent of how it might be reached. Driven
///     by Apple's idb (fb-idb).
/// </summary>
[SpecKind("ios")]
public sealed record IosDriverSpec : DriverSpec;
