using Microsoft.Playwright;

namespace BridaVan.Tools.Web;

/// <summary>
/// Installs the Playwright browser binaries for the MCP server. Use <see cref="InstallAsync"/> as
/// part of an application startup routine when using the server for the first time.
/// </summary>
public static class PlaywrightBrowsers
{
    /// <summary>Installs the browser binaries (via the Playwright CLI bundled with the Playwright package).</summary>
    /// <param name="browserType">The browser to install.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public static Task InstallAsync(
        WebBrowserType browserType = WebBrowserType.Chromium,
        CancellationToken cancellationToken = default)
        => RunAsync(
            ["install", PlaywrightAgentOs.BrowserTypeName(browserType)],
            $"Failed to install {PlaywrightAgentOs.BrowserTypeName(browserType)} browser",
            Program.Main,
            cancellationToken);

    /// <summary>
    /// Returns whether the <paramref name="browserType"/> browser binary is already installed.
    /// </summary>
    /// <param name="browserType">The browser to check.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns><c>true</c> when the browser binary exists for this Playwright version.</returns>
    /// <exception cref="AgentOsException">Playwright could not be started to inspect the installed browsers.</exception>
    public static async Task<bool> IsInstalledAsync(
        WebBrowserType browserType = WebBrowserType.Chromium,
        CancellationToken cancellationToken = default)
    {
        // An early check so a cancelled call never starts Playwright.
        cancellationToken.ThrowIfCancellationRequested();
        string executablePath;
        try
        {
            // A Playwright instance is created only to read the executable path and is disposed
            // right after; the wait on it honours cancellation.
            using var playwright = await Microsoft.Playwright.Playwright.CreateAsync()
                .WaitAsync(cancellationToken).ConfigureAwait(false);
            executablePath = browserType switch
            {
                WebBrowserType.Firefox => playwright.Firefox.ExecutablePath,
                WebBrowserType.Webkit => playwright.Webkit.ExecutablePath,
                _ => playwright.Chromium.ExecutablePath
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new AgentOsException(
                $"Could not check whether the {PlaywrightAgentOs.BrowserTypeName(browserType)} browser is installed: {ex.Message}", ex);
        }

        return IsInstalled(executablePath);
    }

    /// <summary>
    /// An empty path or a path with no file behind it both count as not installed.
    /// </summary>
    internal static bool IsInstalled(string executablePath)
        => !string.IsNullOrEmpty(executablePath) && File.Exists(executablePath);

    internal static async Task RunAsync(
        string[] args,
        string errorMessage,
        Func<string[], int> runner,
        CancellationToken cancellationToken)
    {
        int exitCode;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The runner is started with CancellationToken.None and only the wait is cancellable,
            // so cancelling stops the wait and throws OperationCanceledException while the runner
            // itself keeps going on the thread pool.
            exitCode = await Task.Run(() => runner(args), CancellationToken.None)
                .WaitAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new AgentOsException($"{errorMessage}: {ex.Message}", ex);
        }

        // A nonzero exit code from the runner counts as failure even though nothing was thrown.
        if (exitCode != 0)
        {
            throw new AgentOsException($"{errorMessage}: playwright exited with code {exitCode}.");
        }
    }
}
