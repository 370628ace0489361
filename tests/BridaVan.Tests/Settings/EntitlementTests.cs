using System.Net;
using System.Security.Claims;
using BridaVan.Shared.Auth;
using BridaVan.Shared.Entitlements;
using Xunit;

namespace BridaVan.Tests.Settings;

public sealed class EntitlementTests
{
    /// <summary>
    /// Signing in or out swaps the principal and raises Changed, which the entitlement service is
    /// expected to follow.
    /// </summary>
    private sealed class Session : IAuthSession
    {
        public ClaimsPrincipal User { get; private set; } = new(new ClaimsIdentity());
        public bool IsAuthenticated => User.Identity?.IsAuthenticated ?? false;
        public event Action? Changed;
        public Task LoginAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task<string?> GetValidAccessTokenAsync() => Task.FromResult<string?>(null);

        public void SignIn(string email)
        {
            // The identity has an authentication type, so IsAuthenticated is true; the empty
            // identity in SignOut has none and is not authenticated.
            User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("email", email), new Claim("email_verified", "true")], "oidc"));
            Changed?.Invoke();
        }

        public void SignOut()
        {
            User = new ClaimsPrincipal(new ClaimsIdentity());
            Changed?.Invoke();
        }
    }

    private sealed class Keys : ILicenseKeyStore
    {
        public string? Key { get; set; }
        public Task<string?> ReadAsync() => Task.FromResult(Key);
        /// <summary>
        /// Both writes complete at once: the assignment stores or clears the key and is itself the
        /// task's result.
        /// </summary>
        public Task SaveAsync(string licenseKey) => Task.FromResult(Key = licenseKey);
        public Task RemoveAsync() => Task.FromResult(Key = null);
    }

    /// <summary>The licence server's stand-in: it refuses every key, and records what it was asked.</summary>
    private sealed class RefusingServer : HttpMessageHandler
    {
        public List<string> Asked { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Asked.Add(request.RequestUri!.AbsolutePath);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden));
        }
    }

    [Fact]
    public async Task A_hub_sign_in_entitles_and_signing_out_takes_it_away()
    {
        var session = new Session();
        var service = new EntitlementService(new Keys(), new LicenseServer(new HttpClient(new RefusingServer())), session);
        await service.InitializeAsync();
        Assert.False(service.IsEntitled);

        var changes = 0;
        service.OnChange += () => changes++;
        session.SignIn("someone@company.example");
        // The server refuses everything, so this entitlement comes from the session alone.
        Assert.Equal(new HubEntitlement(IsBridaVanEmployee: true), service.Current);

        session.SignOut();
        Assert.Null(service.Current);
        // One change for the sign-in and one for the sign-out.
        Assert.Equal(2, changes);
    }

    [Fact]
    public async Task A_licence_key_the_licence_server_refuses_entitles_nothing_and_is_not_kept()
    {
        var server = new RefusingServer();
        var keys = new Keys();
        var service = new EntitlementService(keys, new LicenseServer(new HttpClient(server)));

        Assert.False(await service.ApplyLicenseKeyAsync("LIC-1234"));

        Assert.False(service.IsEntitled);
        // A key the server refuses must not be saved.
        Assert.Null(keys.Key);
        // Exactly one request, to the activation path.
        Assert.Equal(["/api/v1/licenses/activate"], server.Asked);
    }

    [Fact]
    public async Task A_stored_key_is_verified_again_at_start()
    {
        var server = new RefusingServer();
        var service = new EntitlementService(new Keys { Key = "LIC-1234" }, new LicenseServer(new HttpClient(server)));

        await service.InitializeAsync();

        Assert.Null(service.Current);
        // The stored key is checked once at start. It is refused, so there is no entitlement, but
        // it is still stored: "LIC-1234" reads back as "1234".
        Assert.Single(server.Asked);
        Assert.Equal("1234", await service.LicenseKeyLast4Async());
    }
}
