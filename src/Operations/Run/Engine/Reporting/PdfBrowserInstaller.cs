using System.Threading;
using System.Threading.Tasks;
using BridaVan.Tools.Web;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// Installs the Chromium browser that PDF rendering uses, through
/// <see cref="PlaywrightBrowsers.InstallAsync"/>.
/// </summary>
public sealed class PdfBrowserInstaller : IPdfBrowserInstaller
{
    /// <summary>Delegates to <see cref="PlaywrightBrowsers.InstallAsync"/>.</summary>
    public Task InstallAsync(CancellationToken cancellationToken = default) =>
        PlaywrightBrowsers.InstallAsync(WebBrowserType.Chromium, cancellationToken);
}
