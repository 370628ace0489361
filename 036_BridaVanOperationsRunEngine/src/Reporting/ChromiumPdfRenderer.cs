using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BridaVan.Tools.Web;
using Microsoft.Playwright;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// Renders a report into a PDF by printing it with headless Chromium.
///
/// JavaScript is disabled and every request the document makes is aborted, so
/// rendering a report runs no script and contacts no network: the document has
/// to be self-contained. The page size comes from the report stylesheet's
/// `@page` rule. A missing browser is downloaded once (`PlaywrightBrowsers`);
/// if that is not possible the export fails.
/// </summary>
public sealed partial class ChromiumPdfRenderer : IPdfRenderer
{
    public async Task<byte[]> RenderAsync(string html, CancellationToken cancellationToken = default)
    {
        using var playwright = await Playwright.CreateAsync();
        var browser = await LaunchAsync(playwright, cancellationToken);
        try
        {
            var page = await OpenPageAsync(browser);
            return PdfDestinations.Resolve(await PrintAsync(page, html, cancellationToken));
        }
        finally
        {
            // Disposed in the finally so a failed or cancelled print does not leave Chromium
            // running. It closes before the Playwright driver, which the `using` releases only
            // when the method returns.
            await browser.DisposeAsync();
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// One browser and page are opened for the whole batch and every document is
    /// printed into the same page in turn.
    /// </remarks>
    public async Task<IReadOnlyList<int>> CountPagesAsync(IReadOnlyList<string> documents, CancellationToken cancellationToken = default)
    {
        using var playwright = await Playwright.CreateAsync();
        var browser = await LaunchAsync(playwright, cancellationToken);
        try
        {
            var page = await OpenPageAsync(browser);
            var counts = new List<int>(documents.Count);
            foreach (var html in documents)
            {
                // Every document is loaded into the same page, and `SetContentAsync` replaces the
                // previous one. Counts come back in the order of `documents`.
                counts.Add(PageCount(await PrintAsync(page, html, cancellationToken)));
            }

            return counts;
        }
        finally
        {
            await browser.DisposeAsync();
        }
    }

    /// <summary>A page that runs no script and makes no network request.</summary>
    private static async Task<IPage> OpenPageAsync(IBrowser browser)
    {
        var page = await browser.NewPageAsync(new BrowserNewPageOptions { JavaScriptEnabled = false });
        // Every request is aborted, including images, fonts and stylesheets referenced by URL.
        // Only what the HTML carries inline reaches the PDF.
        await page.RouteAsync("**/*", route => route.AbortAsync());
        return page;
    }

    private static async Task<byte[]> PrintAsync(IPage page, string html, CancellationToken cancellationToken)
    {
        // The token is checked only between steps. It is not passed to the Playwright calls, so a
        // load or print that has started runs to completion.
        cancellationToken.ThrowIfCancellationRequested();
        // Waits for the load event so that all subresources have settled before printing, even
        // though they were aborted.
        await page.SetContentAsync(html, new PageSetContentOptions { WaitUntil = WaitUntilState.Load });
        cancellationToken.ThrowIfCancellationRequested();
        return await page.PdfAsync(new PagePdfOptions
        {
            // The report is drawn with CSS backgrounds (status chips, accents); the browser
            // does not draw them unless background printing is requested.
            PrintBackground = true,
            // Page size comes from the stylesheet's @page rule; PDF options then leave
            // the format at its Letter default only when CSS does not set one.
            PreferCSSPageSize = true,
        });
    }

    /// <summary>
    /// The number of pages a PDF carries: the highest `/Count` a pages tree
    /// declares.
    /// </summary>
    internal static int PageCount(byte[] pdf)
    {
        // `Latin1` reads every byte as one character, so the ASCII dictionaries of a
        // PDF survive between its binary stream bodies and can be searched as text.
        var matches = PagesCount().Matches(Encoding.Latin1.GetString(pdf))
            .Select(m => int.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture))
            .ToList();
        // No pages dictionary was found in the readable text, and printing an appendix on a
        // guessed count would misnumber it.
        if (matches.Count == 0)
        {
            throw new InvalidOperationException("The PDF's pages could not be counted, so the appendix cannot be numbered.");
        }

        // The pages tree can nest, and each node counts only the pages beneath it. The root covers
        // every page, so its `/Count` is the largest.
        return matches.Max();
    }

    /// <summary>
    /// `[^&gt;]*?` keeps the search inside one dictionary, because `&gt;&gt;` ends it. `\b` rejects
    /// longer names that begin with `Pages`. The timeout bounds the scan over a large binary file.
    /// </summary>
    [GeneratedRegex(@"/Type\s*/Pages\b[^>]*?/Count\s+(?<n>\d+)", RegexOptions.None, matchTimeoutMilliseconds: 1000)]
    private static partial Regex PagesCount();

    private static async Task<IBrowser> LaunchAsync(IPlaywright playwright, CancellationToken cancellationToken)
    {
        try
        {
            return await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions { Headless = true });
        }
        catch (PlaywrightException e) when (e.Message.Contains("Executable doesn't exist", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                await PlaywrightBrowsers.InstallAsync(WebBrowserType.Chromium, cancellationToken);
            }
            catch (AgentOsException failure)
            {
                throw new InvalidOperationException(
                    "PDF export needs the Chromium browser, and it could not be downloaded (about 170 MB). Check your internet connection and export again.",
                    failure);
            }

            // If this second launch fails, the failure propagates.
            return await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions { Headless = true });
        }
    }
}
