namespace BridaVan.Tools.Ios;

/// <summary>
/// An installed application on the target.
/// </summary>
/// <param name="BundleId">The application bundle identifier.</param>
/// <param name="Name">The application display name.</param>
/// <param name="InstallType">How the app was installed (user, system, ...).</param>
/// <param name="Running">Whether the app is currently running in the target.</param>
public sealed record IosAppInfo(string BundleId, string? Name, string? InstallType, bool Running);
