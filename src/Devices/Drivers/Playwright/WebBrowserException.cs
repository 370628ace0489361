namespace BridaVan.Devices.Drivers.Playwright;

/// <summary>
///     The controlled browser could not be brought up — marked declaration-fault (the device
///     names the source and can act on it), unlike an infrastructure failure (Rule 5).
/// </summary>
public sealed class WebBrowserException(string message, Exception? innerException = null)
    : Exception(message, innerException);
