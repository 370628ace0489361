using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.OidcClient.Browser;

namespace BridaVan.Desktop.Core.Auth;

/// <summary>
/// OIDC browser step: opens the URL in the system browser and waits for the
/// redirect on the registered loopback callback path.
/// </summary>
public sealed class SystemBrowser : IBrowser
{
    /// <summary>
    /// Covers the whole wait across all relayed requests, not a single connection.
    /// </summary>
    private static readonly TimeSpan CallbackTimeout = TimeSpan.FromMinutes(20);

    private readonly Uri _redirectUri;
    private readonly string _callbackPath;
    private readonly string? _onboardingForwardBase;

    /// <param name="redirectUri">The redirect URI the client registered, e.g. http://localhost:19331/callback.</param>
    /// <param name="onboardingForwardBase">
    /// Where login requests carrying the onboarding "state" parameter are
    /// forwarded, e.g. https://localhost:19332. Null disables forwarding.
    /// </param>
    public SystemBrowser(Uri redirectUri, string? onboardingForwardBase = null)
    {
        _redirectUri = redirectUri;
        _callbackPath = redirectUri.AbsolutePath;
        _onboardingForwardBase = onboardingForwardBase?.TrimEnd('/');
    }

    public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken ct = default)
    {
        // The port is bound before the browser opens, so the redirect cannot arrive first. A busy
        // port throws here and propagates instead of becoming a BrowserResult.
        var listener = new LoopbackHttpListener(_redirectUri.Port);
        try
        {
            // A failure to launch the browser also propagates, since only the inner try maps
            // errors to results.
            Process.Start(new ProcessStartInfo { FileName = options.StartUrl, UseShellExecute = true });

            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(CallbackTimeout);

                // One listener serves two roles: the sign-in callback and requests
                // relaying an interrupted login back into the browser. Up to three
                // onboarding forwards and retries guard against a failing relay
                // looping forever.
                int forwardCount = 0;
                int retryCount = 0;
                LoopbackHttpListener.Request request;
                while (true)
                {
                    request = await listener.GetRequestAsync(timeoutCts.Token);
                    // Only the path is compared, ignoring case; the query is carried over in the
                    // response below.
                    if (string.Equals(request.Path, _callbackPath, StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }

                    // "state" is checked first, so a request with both parameters is forwarded
                    // while the forward count allows. Once a limit is reached, the request gets a
                    // 404.
                    if (request.HasQueryParam("state") && _onboardingForwardBase != null && forwardCount < 3)
                    {
                        forwardCount++;
                        await request.RespondRedirectAsync(_onboardingForwardBase + request.PathAndQuery, timeoutCts.Token);
                    }
                    else if (request.HasQueryParam("success") && retryCount < 3)
                    {
                        retryCount++;
                        await request.RespondRedirectAsync(options.StartUrl, timeoutCts.Token);
                    }
                    else
                    {
                        await request.RespondNotFoundAsync(timeoutCts.Token);
                    }
                }

                await request.RespondHtmlAsync(
                    "<html><body style=\"font-family:system-ui;display:flex;justify-content:center;padding:4rem\">" +
                    "<div style=\"text-align:center\"><h2>Login successful!</h2>" +
                    "<p>You can close this tab and return to the app.</p></div></body></html>",
                    timeoutCts.Token);

                return new BrowserResult
                {
                    ResultType = BrowserResultType.Success,
                    Response = new Uri(_redirectUri, request.PathAndQuery).ToString(),
                };
            }
            catch (OperationCanceledException)
            {
                return new BrowserResult
                {
                    ResultType = ct.IsCancellationRequested ? BrowserResultType.UserCancel : BrowserResultType.Timeout,
                };
            }
            catch (Exception ex)
            {
                // Any other failure, such as a socket error while writing the success page.
                return new BrowserResult
                {
                    ResultType = BrowserResultType.UnknownError,
                    Error = ex.Message,
                };
            }
        }
        finally
        {
            listener?.Dispose();
        }
    }
}
