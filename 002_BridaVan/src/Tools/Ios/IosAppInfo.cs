namespace BridaVan.Tools.Ios;

/// <summary>
/// A single installed application on the targeted device.
/// </summary>
/// <param name="BundleId">The app's bundle identifier.</param>
/// <param name="Name">The app's display name.</param>
/// <param name="InstallType">How the app was installed (e.g. <c>user</c>, <c>system</c>).</param>
/// <param name="Running">Whether the app is currently running on the targeted device.</param>
public sealed record IosAppInfo(string BundleId, string Name, string InstallType, bool Running);
