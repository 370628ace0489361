using BridaVan.Drivers.Web.Profiles;

namespace BridaVan.Drivers.Web;

/// <summary>
/// Creates a <see cref="WebBrowserDriver"/> from a web browser profile.
/// </summary>
/// <param name="profile">The web browser profile to drive.</param>
public delegate WebBrowserDriver WebBrowserDriverFactory(WebBrowserProfile profile);
