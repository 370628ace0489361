namespace BridaVan.Devices.Declarations.Drivers;

/// <summary>
/// How a <see cref="Target"/> finds what it drives: a window, an app, a connection surface.
/// </summary>
public interface ILocator;
