using System.Net;
using System.Text;
using BridaVan.Run.Headless;
using BridaVan.Shared.Storage;
using Xunit;

namespace BridaVan.Tests.Cli;

/// <summary><c>bridavan login</c> with a device code, through CliAccount against a sign-in service and hub on a fake handler.</summary>
public sealed class CliAccountTests
{
    /// <summary>
    /// Two workspaces, so a login without a name has a choice to make.
    /// </summary>
    private static readonly Guid Team = Guid.Parse("6f1c2a3b-0000-4000-8000-000000000001");
    private static readonly Guid Other = Guid.Parse("6f1c2a3b-0000-4000-8000-000000000002");

    [Fact]
    public async Task A_device_code_sign_in_stores_the_login_in_the_named_workspace()
    {
        var (account, store, hosts, output) = Account(Team, Other);

        // The lowercase "team" has to select the workspace named "Team".
        var exit = await account.LoginAsync("team", useDeviceCode: true, interactive: false, TextReader.Null, CancellationToken.None);

        Assert.Equal(0, exit);
        // The user code from the device-code response must be printed for the person signing in.
        Assert.Contains("ABCD-EFGH", output.ToString());
        var login = await store.LoadAsync();
        Assert.NotNull(login);
        Assert.Equal(Team, login!.WorkspaceId);
        // The refresh token comes from the token response, the email from the id token's payload.
        Assert.Equal("rt-1", login.RefreshToken);
        Assert.Equal("dev@customer.example", login.Email);
        // The audience is the settings' API address, form-encoded into the device-code request.
        Assert.Contains("audience=https%3A%2F%2Fapi.test", hosts.DeviceRequest);
    }

    [Fact]
    public async Task Several_workspaces_and_none_named_refuse_without_a_terminal()
    {
        var (account, store, _, _) = Account(Team, Other);

        // No name, two workspaces and no terminal to ask on: a usage error with nothing stored.
        var exit = await account.LoginAsync(null, useDeviceCode: true, interactive: false, TextReader.Null, CancellationToken.None);

        Assert.Equal(2, exit);
        Assert.Null(await store.LoadAsync());
    }

    [Fact]
    public void A_sign_in_lifetime_written_as_a_number_in_the_settings_file_is_read()
    {
        using var temp = new BridaVan.Tests.Settings.TempFolder();
        // The lifetime is a bare JSON number of days, not a TimeSpan string.
        File.WriteAllText(Path.Combine(temp.Path, CliAppSettings.FileName), """{ "Auth0": { "SignInLifetimeDays": 30 } }""");

        Assert.Equal(TimeSpan.FromDays(30), CliAppSettings.Load(temp.Path, "Production").SignInLifetime);
    }

    private static (CliAccount, CliLoginStore, Hosts, StringWriter) Account(params Guid[] workspaces)
    {
        var output = new StringWriter();
        var store = new CliLoginStore(new MemoryStorage());
        var hosts = new Hosts(workspaces);
        var settings = new CliAppSettings("https://auth.test", "cli", "https://api.test", new Uri("http://localhost:53430/callback"),
            null, "https://workspaces.test", "https://inference.test/");
        var console = new CliConsole(output, new StringWriter(), false, false, Verbosity.Normal);
        // Every variable lookup yields null, so only the settings built here steer the login.
        return (new CliAccount(console, store, settings, false, hosts, Variable: _ => null), store, hosts, output);
    }

    private sealed class MemoryStorage : ISecureStorage
    {
        private readonly Dictionary<string, string> _values = [];
        public Task<string?> GetAsync(string key) => Task.FromResult(_values.GetValueOrDefault(key));
        /// <summary>
        /// Setting null deletes the key, so a later GetAsync returns null as for a key never set.
        /// </summary>
        public Task SetAsync(string key, string? value) { if (value is null) _values.Remove(key); else _values[key] = value; return Task.CompletedTask; }
        public Task RemoveAsync(string key) { _values.Remove(key); return Task.CompletedTask; }
    }

    /// <summary>The sign-in service's device flow and the hub's membership listing.</summary>
    private sealed class Hosts(Guid[] workspaces) : HttpMessageHandler
    {
        public string DeviceRequest { get; private set; } = "";

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read on every request but kept only for the device-code call.
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            switch (request.RequestUri!.AbsolutePath)
            {
                case "/oauth/device/code":
                    DeviceRequest = body;
                    // An interval of 1 keeps any wait before polling the token endpoint short.
                    return Json("""{"device_code":"dc-1","user_code":"ABCD-EFGH","verification_uri":"https://auth.test/activate","interval":1,"expires_in":600}""");
                case "/oauth/token":
                    // Both tokens are unsigned JWTs built by Jwt below; the stored email is read
                    // from the id token's claims.
                    return Json($$"""{"access_token":"{{Jwt("""{"sub":"auth0|u1"}""")}}","refresh_token":"rt-1","id_token":"{{Jwt("""{"sub":"auth0|u1","email":"dev@customer.example"}""")}}","token_type":"Bearer","expires_in":3600}""");
                case "/api/v1/workspace-memberships":
                    var names = new Dictionary<Guid, string> { [Team] = "Team", [Other] = "Other" };
                    return Json(System.Text.Json.JsonSerializer.Serialize(new
                    {
                        data = workspaces.Select(id => new { workspaceId = id, workspace = new { id, name = names[id] } }),
                        count = workspaces.Length,
                    }));
                default:
                    // Any other path answers 404, so an unexpected call surfaces as a failed
                    // login.
                    return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
        }

        private static HttpResponseMessage Json(string json) =>
            new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

        private static string Jwt(string payload) =>
            $"{Base64Url("""{"alg":"none"}""")}.{Base64Url(payload)}.sig";

        private static string Base64Url(string text) =>
            Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
