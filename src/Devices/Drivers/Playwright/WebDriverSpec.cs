using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Drivers.Playwright;

/// <summary>
///     The controlled web browser, declared independent of how it might run: a local
///     Playwright browser the flow drives.
/// </summary>
[SpecKind("web")]
public sealed record WebDriverSpec : DriverSpec;
