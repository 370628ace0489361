using BridaVan.AppData.Auth;

namespace BridaVan.Run.Headless;

/// <summary>One device flow as Auth0 started it: the device code to poll with, the code the user
/// enters, where to enter it, and the polling interval.</summary>
internal sealed record CliDeviceCode(string DeviceCode, string UserCode, string VerificationUri, string VerificationUriComplete, TimeSpan Interval);
