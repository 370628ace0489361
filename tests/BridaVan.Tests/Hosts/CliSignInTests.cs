using BridaVan.Run.Headless;
using BridaVan.Shared.Storage;
using BridaVan.Stubs.Hosts;
using Xunit;

namespace BridaVan.Tests.Hosts;

/// <summary><c>bridavan login --use-device-code</c> and <c>bridavan logout</c> through CliAccount against the sign-in and hub stand-ins.</summary>
public sealed class CliSignInTests
{
    [Fact]
    public async Task A_device_code_sign_in_keeps_the_hub_workspace_and_signing_out_revokes_it()
    {
        await using var signIn = await StandIn.StartAsync("signin");
        await using var hub = await StandIn.StartAsync("hub");
        var output = new StringWriter();
        var store = new CliLoginStore(new MemoryStorage());
        var settings = new CliAppSettings(signIn.Url, "bridavan-cli", "https://api.example", new Uri("http://localhost:53430/callback"),
            null, hub.Url, "https://inference.example/");
        // Every variable lookup gives null, so nothing from the environment overrides these
        // settings.
        var account = new CliAccount(new CliConsole(output, new StringWriter(), false, false, Verbosity.Normal), store, settings, false, Variable: _ => null);

        // Non-interactive with an empty reader means the device-code sign-in has to complete
        // without any answer typed.
        Assert.Equal(0, await account.LoginAsync(null, useDeviceCode: true, interactive: false, TextReader.Null, CancellationToken.None));
        var login = await store.LoadAsync();
        Assert.Equal((Hub.WorkspaceId, SignIn.Email), (login!.WorkspaceId, login.Email));
        Assert.Contains(Hub.WorkspaceName, output.ToString());

        Assert.Equal(0, await account.LogoutAsync(CancellationToken.None));
        Assert.Null(await store.LoadAsync());
        var refresh = await new CliAuth0(signIn.Url, "bridavan-cli").RefreshAsync(login.RefreshToken, CancellationToken.None);
        Assert.Equal("invalid_grant", refresh.Error);
    }

    private sealed class MemoryStorage : ISecureStorage
    {
        private readonly Dictionary<string, string> _values = [];
        public Task<string?> GetAsync(string key) => Task.FromResult(_values.GetValueOrDefault(key));
        /// <summary>
        /// Setting null removes the key, so a cleared login loads as null rather than as an empty
        /// value.
        /// </summary>
        public Task SetAsync(string key, string? value) { if (value is null) _values.Remove(key); else _values[key] = value; return Task.CompletedTask; }
        public Task RemoveAsync(string key) { _values.Remove(key); return Task.CompletedTask; }
    }
}
