using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Setup.Browser;
using BridaVan.Tools.Web;
using Specs = BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Drivers.Playwright;

/// <summary>
///     Fabricates <see cref="WebBrowserDriver" />s from <see cref="DeviceProfile" />s wearing a
///     <see cref="Specs.WebClientSpec" />: the controlled web browser. Its requirement is
///     derived from the declared browser kind — the Playwright browser that kind drives — so
///     one install backs every profile using that kind, and the Device Center installs it on a
///     declaration's first connect.
/// </summary>
public sealed class WebBrowserDriverFactory(IEnumerable<BrowserSetup>? browsers = null) : IDriverFactory
{
    /// <summary>
    /// Copied once at construction; a null sequence becomes an empty list.
    /// </summary>
    private readonly IReadOnlyList<BrowserSetup> _browsers = [.. browsers ?? []];

    public bool Supports(DeviceProfile profile) => profile.Client is Specs.WebClientSpec;

    public IReadOnlyList<ISetup> Needs(DeviceProfile profile)
    {
        // A non-web profile, or a browser name with no known engine, needs no setup.
        if (profile.Client is not Specs.WebClientSpec spec
            || BrowserSetup.EngineOf(spec.Browser) is not { } engine)
        {
            return [];
        }

        // Every registered setup for the same engine is returned, so profiles sharing a browser
        // kind share one install.
        return [.. _browsers.Where(b => b.Engine == engine)];
    }

    /// <summary>
    /// Assumes Supports was checked; any other client spec fails the cast.
    /// </summary>
    public Driver Create(DeviceProfile profile, Client client)
        => new WebBrowserDriver((Specs.WebClientSpec)profile.Client!, profile.Name);
}
