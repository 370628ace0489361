namespace BridaVan.Devices.Declarations.Specs;

/// <summary>A phone or tablet the setup pins the phone's resolution by—see <see cref="CompanionDeviceModels.All" />.</summary>
/// <param name="Id">The stable identifier a setup's model refers to.</param>
/// <param name="Name">The name the selection list shows.</param>
/// <param name="Platform">The operating system the device runs.</param>
/// <param name="Viewport">
/// The logical size, in points, this device reports as its viewport; the list's
/// catch-all entries carry none.
/// </param>
public sealed record CompanionDeviceModel(string Id, string Name, CompanionPlatform Platform, PixelSize? Viewport);
