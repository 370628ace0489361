namespace BridaVan.Devices.Declarations.Setup;

/// <summary>
/// One report of a running <see cref="ISetup"/>.
/// </summary>
/// <param name="Phase">The phase the surface presents.</param>
/// <param name="Detail">Optional detail about the phase.</param>
/// <param name="Percent">0–100 where progress can be measured, otherwise <see langword="null"/>.</param>
public sealed record SetupProgress(string Phase, string? Detail = null, int? Percent = null);
