using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Tools.Web
{
    /// <summary>
    /// Reaches into the Playwright driver's own CLI (<c>Microsoft.Playwright.Program.Main</c>) and
    /// hands it the command Playwright's own tooling would run: <c>install &lt;browser&gt;</c>.
    /// No extra tool to download first — the driver is the app.
    /// </summary>
    public static class PlaywrightBrowsers
    {
        /// <summary>
        /// The variables that name the host the installer downloads browsers from. When any of
        /// them holds a value, the installer is run as it is; otherwise it is pointed at a
        /// <see cref="PlaywrightDownloadMirror"/> on this process's loopback.
        /// </summary>
        internal static readonly string[] DownloadHostVariables =
        [
            "PLAYWRIGHT_DOWNLOAD_HOST",
            "PLAYWRIGHT_CHROMIUM_DOWNLOAD_HOST",
            "PLAYWRIGHT_FIREFOX_DOWNLOAD_HOST",
            "PLAYWRIGHT_WEBKIT_DOWNLOAD_HOST",
        ];

        /// <summary>Two runs must not swap the process-wide mirror variables between themselves.</summary>
        private static readonly SemaphoreSlim InstallGate = new(1, 1);

        /// <summary>Installs a headless browser via the Playwright driver.</summary>
        /// <exception cref="AgentOSException">When the driver exits with a non-zero code.</exception>
        /// <exception cref="OperationCanceledException">When <paramref name="cancellationToken"/> is cancelled.</exception>
        public static Task InstallAsync(
            WebBrowserType browserType = WebBrowserType.Chromium,
            CancellationToken cancellationToken = default
        ) => RunAsync(
            ["install", BrowserTypeName(browserType)],
            $"Failed to install {BrowserTypeName(browserType)} browser",
            Microsoft.Playwright.Program.Main,
            cancellationToken
        );

        /// <summary>
        /// Whether the given browser's executable is already on the machine — the Playwright
        /// driver names the path the browser's executable is installed at.
        /// </summary>
        /// <exception cref="AgentOSException">When the driver cannot be started to ask for the path.</exception>
        /// <exception cref="OperationCanceledException">When <paramref name="cancellationToken"/> is cancelled.</exception>
        public static async Task<bool> IsInstalledAsync(
            WebBrowserType browserType = WebBrowserType.Chromium,
            CancellationToken cancellationToken = default
        )
        {
            // A token already cancelled throws here, before the driver is started at all.
            cancellationToken.ThrowIfCancellationRequested();
            string executablePath;
            try
            {
                // Creating the driver connection is what can fail on a machine without the driver;
                // only waiting on it is cancellable, so a cancelled call can leave the creation
                // running.
                using var playwright = await Microsoft.Playwright.Playwright.CreateAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
                executablePath = browserType switch
                {
                    WebBrowserType.Firefox => playwright.Firefox.ExecutablePath,
                    WebBrowserType.Webkit => playwright.Webkit.ExecutablePath,
                    _ => playwright.Chromium.ExecutablePath,
                };
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure other than cancellation reaches the caller as the documented
                // AgentOSException, with the driver's message kept in it.
                throw new AgentOSException(
                    $"Could not check whether the {BrowserTypeName(browserType)} browser is installed: {ex.Message}",
                    ex
                );
            }

            // An empty path or a path with no file behind it both count as not installed.
            return IsInstalled(executablePath);
        }

        /// <summary>The name the Playwright CLI and config use for the given browser.</summary>
        public static string BrowserTypeName(WebBrowserType browserType) =>
            browserType switch
            {
                WebBrowserType.Firefox => "firefox",
                WebBrowserType.Webkit => "webkit",
                _ => "chromium",
            };

        /// <summary>Whether an executable path names a file that is there right now.</summary>
        internal static bool IsInstalled(string executablePath) =>
            !string.IsNullOrEmpty(executablePath) && File.Exists(executablePath);

        /// <summary>
        /// Runs a Playwright CLI command — no process is started: the CLI is just a C# entry point
        /// in the driver's assembly, so it is called directly on a thread-pool thread.
        /// </summary>
        /// <exception cref="AgentOSException">When the driver exits with a non-zero code.</exception>
        /// <exception cref="OperationCanceledException">When <paramref name="cancellationToken"/> is cancelled.</exception>
        public static Task RunAsync(
            string[] args,
            string errorMessage,
            Func<string[], int> runner,
            CancellationToken cancellationToken
        ) => RunAsync(args, errorMessage, runner, null, cancellationToken);

        internal static async Task RunAsync(
            string[] args,
            string errorMessage,
            Func<string[], int> runner,
            IReadOnlyList<Uri>? upstreams,
            CancellationToken cancellationToken
        )
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The gate covers the whole run, including the check of the download-host variables,
            // so one run cannot read or restore variables another run has just set.
            await InstallGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A host the machine already names for these browsers means a mirror the machine's
                // administrator asked for: every file is read from that host. No host names one,
                // and the files are relayed from `PlaywrightDownloadMirror.PlaywrightMirrors`
                // unless other upstreams are passed.
                if (DownloadHostVariables.Any(name => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name))))
                {
                    // The null failure source means a non-zero exit is reported only by its exit
                    // code.
                    await RunInstallerAsync(args, errorMessage, runner, () => null, cancellationToken).ConfigureAwait(false);
                    return;
                }

                // Started only after the gate is held, so at most one mirror is listening at a
                // time.
                var mirror = StartMirror(errorMessage, upstreams);
                try
                {
                    // The variables are restored before the mirror is disposed, so no later
                    // installer in this process is pointed at a port that has already closed.
                    using (new InstallerEnvironment(mirror.Address))
                    {
                        // LastFailure is read only after the installer exits, when every request
                        // it sent has been answered.
                        await RunInstallerAsync(args, errorMessage, runner, () => mirror.LastFailure, cancellationToken).ConfigureAwait(false);
                    }
                }
                finally
                {
                    // Disposal waits for every request still being answered, so a cancelled
                    // install returns only after the mirror has gone quiet.
                    await mirror.DisposeAsync();
                }
            }
            finally
            {
                // Released in finally, so a failed or cancelled run never blocks the next one.
                InstallGate.Release();
            }
        }

        private static PlaywrightDownloadMirror StartMirror(
            string errorMessage,
            IReadOnlyList<Uri>? upstreams
        )
        {
            try
            {
                // Only listener and socket failures are translated here; any other exception
                // leaves this method as it is.
                return PlaywrightDownloadMirror.Start(upstreams);
            }
            catch (Exception ex) when (ex is HttpListenerException or System.Net.Sockets.SocketException)
            {
                // A prefix that cannot be registered — or the free port someone grabbed between
                // the probe and the listener — must reach the caller as the AgentOSException this
                // method promises, not as the transport's exception.
                throw new AgentOSException(errorMessage + ": the browser download could not listen on this computer's loopback address: " + ex.Message, ex);
            }
        }

        private static async Task RunInstallerAsync(
            string[] args,
            string errorMessage,
            Func<string[], int> runner,
            Func<string?> downloadFailure,
            CancellationToken cancellationToken
        )
        {
            int exitCode;
            try
            {
                // WaitAsync stops *us* waiting; CancellationToken.None inside the task lets
                // spawned-but-unfinished work play out rather than being killed mid-flight.
                exitCode = await Task.Run(() => runner(args), CancellationToken.None).WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Exceptions the runner throws become AgentOSException; cancellation passes
                // through unchanged.
                throw new AgentOSException(errorMessage + ": " + ex.Message, ex);
            }

            if (exitCode != 0)
            {
                // The CLI only reports a non-zero exit: the reason the download failed is the
                // reason the *user* needs to see.
                var reason = downloadFailure();
                // The mirror's reason replaces the exit code whenever there is one, since the code
                // alone says nothing about a blocked download.
                throw new AgentOSException(
                    reason is null
                        ? $"{errorMessage}: playwright exited with code {exitCode}."
                        : $"{errorMessage}: {reason}"
                );
            }
        }

        /// <summary>
        /// Scopes the host the installer is asked for to a mirror on this process's own
        /// loopback, restoring the variables afterwards.
        /// </summary>
        /// <remarks>
        /// The loopback address is added to the proxy bypass list, so the installer's requests to
        /// the mirror do not go through a configured proxy. Outside Windows both spellings of the
        /// bypass variable are set.
        /// </remarks>
        private sealed class InstallerEnvironment : IDisposable
        {
            /// <summary>Loopback as named in the proxy bypass list.</summary>
            private const string MirrorHost = "127.0.0.1";

            /// <summary>
            /// Holds each variable's value from before the first Set, with null for one that was
            /// unset; restoring null removes the variable again.
            /// </summary>
            private readonly Dictionary<string, string?> _previous = new(StringComparer.Ordinal);

            public InstallerEnvironment(Uri mirror)
            {
                Set(DownloadHostVariables[0], mirror.GetLeftPart(UriPartial.Authority));
                // The existing bypass list is kept: `no_proxy` is read first outside Windows,
                // `NO_PROXY` otherwise.
                var existing = (OperatingSystem.IsWindows()
                    ? null
                    : Environment.GetEnvironmentVariable("no_proxy"))
                        ?? Environment.GetEnvironmentVariable("NO_PROXY");
                var noProxy = string.IsNullOrEmpty(existing) ? MirrorHost : existing + "," + MirrorHost;
                Set("NO_PROXY", noProxy);
                if (!OperatingSystem.IsWindows())
                {
                    // Both spellings get the same merged list, so it does not matter which one the
                    // installer reads.
                    Set("no_proxy", noProxy);
                }
            }

            private void Set(string name, string value)
            {
                // Indexer assignment: setting the same name twice would record the first new value
                // as the previous one, but each name is set only once.
                _previous[name] = Environment.GetEnvironmentVariable(name);
                Environment.SetEnvironmentVariable(name, value);
            }

            public void Dispose()
            {
                foreach (var (name, value) in _previous)
                {
                    // Restores in any order; each name appears only once, so the order has no
                    // effect.
                    Environment.SetEnvironmentVariable(name, value);
                }
            }
        }
    }
}
