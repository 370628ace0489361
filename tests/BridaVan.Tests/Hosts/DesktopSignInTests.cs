using BridaVan.Desktop.Core.Auth;
using BridaVan.Shared.Storage;
using BridaVan.Stubs.Hosts;
using IdentityModel.OidcClient.Browser;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace BridaVan.Tests.Hosts;

/// <summary>The desktop's sign-in (DesktopAuthService over IdentityModel.OidcClient) against the sign-in stand-in.</summary>
public sealed class DesktopSignInTests
{
    [Fact]
    public async Task The_desktop_signs_in_with_pkce_and_a_later_start_restores_the_session_by_refresh()
    {
        await using var signIn = await StandIn.StartAsync("signin");
        var storage = new MemoryStorage();
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Auth0:Authority"] = signIn.Url, ["Auth0:ClientId"] = "desktop", ["Auth0:Audience"] = "https://api.example",
            ["Auth0:RedirectUri"] = "http://127.0.0.1:53431/callback", ["Auth0:PostLogoutRedirectUri"] = "http://127.0.0.1:53431/logout",
        }).Build();

        // The browser factory replaces the system browser, so the PKCE round trip runs without a
        // user.
        var first = new BridaVan.Desktop.Core.Auth.DesktopAuthService(settings, storage, () => new FollowingBrowser());
        var login = await first.LoginAsync();

        Assert.True(login.Success, login.Error);
        Assert.Equal(SignIn.Email, first.User.FindFirst("email")?.Value);
        // The tokens are kept under "auth_tokens" in the shared storage, and that entry is all the
        // second service has to go on.
        Assert.NotNull(await storage.GetAsync("auth_tokens"));

        // A fresh service that shares only the storage has to rebuild the user from the stored
        // refresh token.
        var later = new BridaVan.Desktop.Core.Auth.DesktopAuthService(settings, storage, () => new FollowingBrowser());
        Assert.True(await later.TryRestoreSessionAsync());
        Assert.Equal(SignIn.Subject, later.User.FindFirst("sub")?.Value);
    }

    /// <summary>A browser that opens the start URL and, as the user's browser would after the stand-in approves, lands on its redirect.</summary>
    private sealed class FollowingBrowser : IBrowser
    {
        public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            using var response = await http.GetAsync(options.StartUrl, cancellationToken);
            var landing = response.Headers.Location?.ToString();
            // Only a redirect that starts with the end URL counts as success; anything else
            // reports the status and the body.
            return landing is not null && landing.StartsWith(options.EndUrl)
                ? new BrowserResult { ResultType = BrowserResultType.Success, Response = landing }
                : new BrowserResult { ResultType = BrowserResultType.UnknownError, Error = $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync(cancellationToken)}" };
        }
    }

    private sealed class MemoryStorage : ISecureStorage
    {
        private readonly Dictionary<string, string> _values = [];
        /// <summary>
        /// Same in-memory storage as the CLI test: setting null deletes the key.
        /// </summary>
        public Task<string?> GetAsync(string key) => Task.FromResult(_values.GetValueOrDefault(key));
        public Task SetAsync(string key, string? value) { if (value is null) _values.Remove(key); else _values[key] = value; return Task.CompletedTask; }
        public Task RemoveAsync(string key) { _values.Remove(key); return Task.CompletedTask; }
    }
}
