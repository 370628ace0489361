using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;
using Microsoft.Playwright;

namespace BridaVan.Tools.Web;

/// <summary>
/// Wraps a Playwright browser, its context and the pages it opens. The tracked
/// pages and the active page are guarded by a lock, and new tabs become the
/// active page when the session is asked to follow them.
/// </summary>
internal sealed class PlaywrightSession : IPlaywrightSession
{
	private readonly IPlaywright _playwright;
	private readonly IBrowser _browser;
	private readonly IBrowserContext _context;
	private readonly bool _autoFollowNewTab;
	private readonly PlaywrightPage _page;
	/// <summary>
	/// Guards _pages, _activePage and the three handler fields; every read or write of them happens
	/// under this lock.
	/// </summary>
	private readonly Lock _gate = new();
	private readonly List<IPage> _pages = [];
	private IPage _activePage;
	private Action<IPlaywrightDownload>? _downloadHandler;
	private Action<IPlaywrightFileChooser>? _fileChooserHandler;
	private Action<IPlaywrightDialog>? _dialogHandler;

	public IPlaywrightPage Page => _page;

	private PlaywrightSession(
		IPlaywright playwright,
		IBrowser browser,
		IBrowserContext context,
		IPage page,
		bool autoFollowNewTab)
	{
		_playwright = playwright;
		_browser = browser;
		_context = context;
		_autoFollowNewTab = autoFollowNewTab;
		_activePage = page;
		_pages.Add(page);
		// The first page is added directly rather than through Track, because no handlers can be
		// registered yet.
		page.Close += OnPageClosed;
		_context.Page += OnNewPage;
		_page = new PlaywrightPage(this);
	}

	public static async Task<IPlaywrightSession> CreateAsync(
		WebBrowserType browserType,
		bool headless,
		int slowMo,
		WebViewportSize? viewportSize,
		PixelSize? windowSize,
		bool autoFollowNewTab)
	{
		var playwright = await Playwright.CreateAsync().ConfigureAwait(false);
		// Any browser type other than Firefox or Webkit launches Chromium.
		var launcher = browserType switch
		{
			WebBrowserType.Firefox => playwright.Firefox,
			WebBrowserType.Webkit => playwright.Webkit,
			_ => playwright.Chromium,
		};
		var launchOptions = new BrowserTypeLaunchOptions
		{
			Headless = headless,
			SlowMo = slowMo,
			Args = windowSize is null || browserType != WebBrowserType.Chromium
					? Array.Empty<string>()
					: [$"--window-size={windowSize.Width},{windowSize.Height}"],
		};
		var browser = await launcher.LaunchAsync(launchOptions).ConfigureAwait(false);
		var contextOptions = new BrowserNewContextOptions
		{
			ViewportSize = viewportSize is { Width: var width, Height: var height }
					? new ViewportSize { Width = width, Height = height }
					: ViewportSize.NoViewport,
		};
		var context = await browser.NewContextAsync(contextOptions).ConfigureAwait(false);
		var page = await context.NewPageAsync().ConfigureAwait(false);
		return new PlaywrightSession(playwright, browser, context, page, autoFollowNewTab);
	}

	public async ValueTask DisposeAsync()
	{
		// Unsubscribe first so pages opened while the context closes are not tracked.
		_context.Page -= OnNewPage;
		await _context.CloseAsync().ConfigureAwait(false);
		await _browser.CloseAsync().ConfigureAwait(false);
		_playwright.Dispose();
	}

	private IPage ActivePage
	{
		get
		{
			using var _ = _gate.EnterScope();
			return _activePage;
		}
	}

	private void OnNewPage(object? sender, IPage page)
	{
		using var _ = _gate.EnterScope();
		Track(page);
		if (_autoFollowNewTab)
		{
			_activePage = page;
		}
	}

	private void OnPageClosed(object? sender, IPage page)
	{
		using var _ = _gate.EnterScope();
		_pages.Remove(page);
		// If the last tracked page closes, the active page stays on the closed page because there
		// is nothing to fall back to.
		if (ReferenceEquals(_activePage, page) && _pages.Count > 0)
		{
			_activePage = _pages[^1];
		}
	}

	/// <remarks>Call while holding <see cref="_gate"/>.</remarks>
	private void Track(IPage page)
	{
		// OnNewPage and SyncActivePage can both report the same page, so this check keeps handlers
		// from being attached twice.
		if (_pages.Contains(page))
		{
			return;
		}
		_pages.Add(page);
		page.Close += OnPageClosed;
		if (_downloadHandler is { } download)
		{
			AttachDownload(page, download);
		}
		if (_fileChooserHandler is { } fileChooser)
		{
			AttachFileChooser(page, fileChooser);
		}
		if (_dialogHandler is { } dialog)
		{
			AttachDialog(page, dialog);
		}
	}

	private void RegisterDownloadHandler(Action<IPlaywrightDownload> handler)
	{
		// Storing the handler and attaching it under the same lock as Track means a page that
		// arrives meanwhile gets it exactly once, either here or in Track.
		using var _ = _gate.EnterScope();
		_downloadHandler = handler;
		foreach (var page in _pages)
		{
			AttachDownload(page, handler);
		}
	}

	private static void AttachDownload(IPage page, Action<IPlaywrightDownload> handler) =>
		page.Download += (_, download) => handler(new PlaywrightDownload(download));

	private void RegisterFileChooserHandler(Action<IPlaywrightFileChooser> handler)
	{
		using var _ = _gate.EnterScope();
		_fileChooserHandler = handler;
		foreach (var page in _pages)
		{
			AttachFileChooser(page, handler);
		}
	}

	private static void AttachFileChooser(IPage page, Action<IPlaywrightFileChooser> handler) =>
		page.FileChooser += (_, fileChooser) => handler(new PlaywrightFileChooser(fileChooser));

	private void RegisterDialogHandler(Action<IPlaywrightDialog> handler)
	{
		using var _ = _gate.EnterScope();
		_dialogHandler = handler;
		foreach (var page in _pages)
		{
			AttachDialog(page, handler);
		}
	}

	private static void AttachDialog(IPage page, Action<IPlaywrightDialog> handler) =>
		page.Dialog += (_, dialog) => handler(new PlaywrightDialog(dialog));

	/// <summary>A read or wait failed because the active page was closed
	/// while it had it in hand. That is the session ending, not a fault
	/// worth reporting to the agent.</summary>
	private static bool ToleratedWhileClosing(Exception exception) =>
		exception is OperationCanceledException || Boundary.Tolerates(exception);

	private async Task PumpActiveAsync()
	{
		try
		{
			// A zero-length wait gives Playwright a turn to deliver pending events such as new
			// tabs, dialogs or downloads.
			await ActivePage.WaitForTimeoutAsync(0).ConfigureAwait(false);
		}
		catch (Exception exception) when (ToleratedWhileClosing(exception))
		{
			// The page went away between the read and the call.
		}
	}

	private async Task<byte[]> ScreenshotActiveAsync()
	{
		var page = ActivePage;
		try
		{
			// Drain pending browser callbacks so the capture is current.
			await page.WaitForTimeoutAsync(0).ConfigureAwait(false);
		}
		catch (Exception exception) when (ToleratedWhileClosing(exception))
		{
			// The page went away between the read and the drain.
		}
		// Runs after the drain so tabs reported during it are already counted before the active
		// page is chosen.
		var active = SyncActivePage();
		try
		{
			await active.BringToFrontAsync().ConfigureAwait(false);
		}
		catch (Exception exception) when (ToleratedWhileClosing(exception))
		{
			// Best effort - a window may not exist to front but capture still works.
		}
		// CSS scale keeps image pixels equal to page coordinates on high-DPI displays, so mouse
		// positions taken from the image line up.
		return await active.ScreenshotAsync(new PageScreenshotOptions { Scale = ScreenshotScale.Css }).ConfigureAwait(false);
	}

	/// <summary>
	/// Tracks pages the context holds that were not reported through its
	/// <c>Page</c> event and drops closed ones, so the active page cannot go
	/// stale.
	/// </summary>
	private IPage SyncActivePage()
	{
		using var _ = _gate.EnterScope();
		foreach (var page in _context.Pages.Where(page => !_pages.Contains(page)))
		{
			Track(page);
			if (_autoFollowNewTab)
			{
				_activePage = page;
			}
		}
		// Drops pages whose Close event was missed; the active page then falls back to the most
		// recently tracked page.
		_pages.RemoveAll(p => p.IsClosed);
		if (_activePage.IsClosed && _pages.Count > 0)
		{
			_activePage = _pages[^1];
		}
		return _activePage;
	}

	private sealed class PlaywrightPage(PlaywrightSession session) : IPlaywrightPage
	{
		private readonly PlaywrightSession _session = session;

		/// <summary>
		/// Read on every call, so input and reads follow the active tab when it changes.
		/// </summary>
		private IPage Active => _session.ActivePage;

		/// <summary>
		/// Ten seconds per element; with MaxScopedReads matches, one read can take up to 100 × 10 s
		/// in the worst case.
		/// </summary>
		private const float ReadTimeoutMs = 10000;

		private const int MaxScopedReads = 100;

		public (int Width, int Height)? ViewportSize =>
			Active.ViewportSize is { } size ? (size.Width, size.Height) : null;

		public string Url => Active.Url;

		public Task PumpEventsAsync() => _session.PumpActiveAsync();

		public Task<byte[]> ScreenshotAsync() => _session.ScreenshotActiveAsync();

		public Task MouseMoveAsync(float x, float y) => Active.Mouse.MoveAsync(x, y);

		public Task MouseDownAsync(string button) => Active.Mouse.DownAsync(new MouseDownOptions { Button = ParseButton(button) });

		public Task MouseUpAsync(string button) => Active.Mouse.UpAsync(new MouseUpOptions { Button = ParseButton(button) });

		public Task MouseWheelAsync(float deltaX, float deltaY) => Active.Mouse.WheelAsync(deltaX, deltaY);

		public Task KeyboardTypeAsync(string text, float delayMs) => Active.Keyboard.TypeAsync(text, new KeyboardTypeOptions { Delay = delayMs });

		public Task KeyboardDownAsync(string key) => Active.Keyboard.DownAsync(key);

		public Task KeyboardUpAsync(string key) => Active.Keyboard.UpAsync(key);

		public Task KeyboardPressAsync(string key) => Active.Keyboard.PressAsync(key);

		public Task GotoAsync(string url) => Active.GotoAsync(url);

		public Task GoBackAsync() => Active.GoBackAsync();

		public Task GoForwardAsync() => Active.GoForwardAsync();

		public Task<string> TitleAsync() => Active.TitleAsync();

		public async Task<IReadOnlyList<string>> ReadAsync(WebPageContent content, WebElementScope? scope)
		{
			var page = Active;
			// Unscoped HTML returns the whole document, head included, not just body.
			if (scope is null && content is WebPageContent.Html)
			{
				return [await page.ContentAsync().ConfigureAwait(false)];
			}
			// Without a scope only body is read, so Text and Structure yield a single entry.
			var locator = scope is null ? page.Locator("body") : Resolve(page, scope);
			var locators = await locator.AllAsync().ConfigureAwait(false);
			// Only the first MaxScopedReads matches are read; for 250 matches the result holds 100
			// entries and the rest are dropped.
			var reads = new List<string>(Math.Min(locators.Count, MaxScopedReads));
			foreach (var matched in locators.Take(MaxScopedReads))
			{
				reads.Add(content switch
				{
					WebPageContent.Structure => await matched.AriaSnapshotAsync(new LocatorAriaSnapshotOptions { Timeout = ReadTimeoutMs }).ConfigureAwait(false),
					WebPageContent.Text => await matched.InnerTextAsync(new LocatorInnerTextOptions { Timeout = ReadTimeoutMs }).ConfigureAwait(false),
					_ => await matched.InnerHTMLAsync(new LocatorInnerHTMLOptions { Timeout = ReadTimeoutMs }).ConfigureAwait(false),
				});
			}
			return reads;
		}

		/// <summary>
		/// Resolves a by-role scope: role (optionally with an accessible-name
		/// filter) is the primary intent, and an accompanying CSS selector
		/// narrows it to a subtree. With only a selector this is the plain CSS
		/// path; with only a role the scope is page-wide.
		/// </summary>
		private static ILocator Resolve(IPage page, WebElementScope scope)
		{
			if (string.IsNullOrWhiteSpace(scope.Role))
			{
				return page.Locator(scope.Selector!);
			}
			// The role is trimmed and matched case-insensitively, so " Button" parses as
			// AriaRole.Button.
			if (!Enum.TryParse<AriaRole>(scope.Role.Trim(), ignoreCase: true, out var role))
			{
				throw new AgentOSException($"'{scope.Role}' is not an ARIA role. Use a role as the page structure shows it, e.g. table, textbox, heading, button, link.");
			}
			var options = new LocatorGetByRoleOptions
			{
				Name = string.IsNullOrWhiteSpace(scope.Name) ? null : scope.Name,
			};
			return string.IsNullOrWhiteSpace(scope.Selector)
					? page.Locator(":root").GetByRole(role, options)
					: page.Locator(scope.Selector!).GetByRole(role, options);
		}

		public void OnDownload(Action<IPlaywrightDownload> handler) => _session.RegisterDownloadHandler(handler);

		public void OnFileChooser(Action<IPlaywrightFileChooser> handler) => _session.RegisterFileChooserHandler(handler);

		public void OnDialog(Action<IPlaywrightDialog> handler) => _session.RegisterDialogHandler(handler);

		/// <summary>
		/// Matching is case-sensitive; any other value, including "Middle", becomes a left click.
		/// </summary>
		private static MouseButton ParseButton(string button) => button switch
		{
			"middle" => MouseButton.Middle,
			"right" => MouseButton.Right,
			_ => MouseButton.Left,
		};
	}

	private sealed class PlaywrightDownload(IDownload download) : IPlaywrightDownload
	{
		private readonly IDownload _download = download;
		public string SuggestedFilename => _download.SuggestedFilename;
		public Task SaveAsAsync(string path) => _download.SaveAsAsync(path);
	}

	private sealed class PlaywrightFileChooser(IFileChooser fileChooser) : IPlaywrightFileChooser
	{
		private readonly IFileChooser _fileChooser = fileChooser;
		public bool IsMultiple => _fileChooser.IsMultiple;
		public Task<string?> GetAcceptAsync() => _fileChooser.Element.GetAttributeAsync("accept");
		public Task SetFilesAsync(IReadOnlyList<string> paths) => _fileChooser.SetFilesAsync(paths);
	}

	private sealed class PlaywrightDialog(IDialog dialog) : IPlaywrightDialog
	{
		private readonly IDialog _dialog = dialog;
		public string Type => _dialog.Type;
		public string Message => _dialog.Message;
		public string? DefaultValue => _dialog.DefaultValue;
		public Task AcceptAsync(string? promptText) => _dialog.AcceptAsync(promptText);
		public Task DismissAsync() => _dialog.DismissAsync();
	}
}
