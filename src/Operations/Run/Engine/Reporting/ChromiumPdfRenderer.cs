using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Playwright;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>Headless Chromium behind Playwright for .NET: new Chromium, CDP printToPDF.</summary>
public sealed partial class ChromiumPdfRenderer(IPdfBrowserInstaller? installer = null) : IPdfRenderer
{
	public async Task<byte[]> RenderAsync(string html, CancellationToken cancellationToken = default)
	{
		using var playwright = await Playwright.CreateAsync();
		var browser = await LaunchAsync(playwright, cancellationToken);
		try
		{
			var page = await OpenPageAsync(browser);
			var pdf = await PrintAsync(page, html, cancellationToken);
			// Chromium's internal links are repaired here rather than at every place that opens the pdf.
			return PdfDestinations.Resolve(pdf);
		}
		finally
		{
			// The browser is closed even when printing fails or is cancelled.
			await browser.DisposeAsync();
		}
	}

	public async Task<IReadOnlyList<int>> CountPagesAsync(IReadOnlyList<string> documents,
		CancellationToken cancellationToken = default)
	{
		// One browser and one page serve every document.
		using var playwright = await Playwright.CreateAsync();
		var browser = await LaunchAsync(playwright, cancellationToken);
		try
		{
			var page = await OpenPageAsync(browser);
			var counts = new List<int>(documents.Count);
			// Counts come back in the order of the documents given.
			foreach (var document in documents) counts.Add(PageCount(await PrintAsync(page, document, cancellationToken)));
			return counts;
		}
		finally
		{
			await browser.DisposeAsync();
		}
	}

	private static async Task<IPage> OpenPageAsync(IBrowser browser)
	{
		// The report is self-contained, so scripts are off and every network request is aborted.
		var page = await browser.NewPageAsync(new BrowserNewPageOptions { JavaScriptEnabled = false });
		await page.RouteAsync("**/*", route => route.AbortAsync());
		return page;
	}

	private static async Task<byte[]> PrintAsync(IPage page, string html, CancellationToken cancellationToken)
	{
		// The Playwright calls here take no token, so cancellation is checked only between the
		// steps.
		cancellationToken.ThrowIfCancellationRequested();
		await page.SetContentAsync(html, new PageSetContentOptions { WaitUntil = WaitUntilState.Load });
		// printToPDF honours the CSS @page size.
		cancellationToken.ThrowIfCancellationRequested();
		return await page.PdfAsync(new PagePdfOptions
		{
			PrintBackground = true, PreferCSSPageSize = true,
		});
	}

	/// <summary>
	/// The root /Pages node counts every page and nested nodes count only their own, so the largest
	/// /Count is the total.
	/// </summary>
	internal static int PageCount(byte[] pdf) =>
		PagesCount()
			.Matches(Encoding.Latin1.GetString(pdf))
			.Select(m => int.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture))
			.ToList() is { Count: > 0 } counts
			? counts.Max()
			: throw new InvalidOperationException("The PDF's pages could not be counted, so the appendix cannot be numbered.");

	[GeneratedRegex(@"/Type\s*/Pages\b[^>]*?/Count\s+(?<n>\d+)", RegexOptions.None, 1000)]
	private static partial Regex PagesCount();

	/// <summary>
	///     Chromium ships as a download rather than with the program, so a missing browser is
	///     installed once and the launch retried.
	/// </summary>
	private async Task<IBrowser> LaunchAsync(IPlaywright playwright, CancellationToken cancellationToken)
	{
		try
		{
			return await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions { Headless = true });
		}
		catch (PlaywrightException exception)
			when (installer is not null &&
			      exception.Message.Contains("Executable doesn't exist", StringComparison.OrdinalIgnoreCase))
		{
			try
			{
				await installer.InstallAsync(cancellationToken);
			}
			catch (Exception failure) when (Boundary.Tolerates(failure))
			{
				throw new InvalidOperationException(
					"PDF export needs the Chromium browser, and it could not be downloaded (about 170 MB). " +
					"Check your internet connection and export again.",
					failure);
			}

			// A failure here is not caught, so the install is tried at most once per launch.
			return await playwright.Chromium.LaunchAsync(new BrowserTypeLaunchOptions { Headless = true });
		}
	}
}
