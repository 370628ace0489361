using System.IO.Pipelines;
using System.Text.Json;
using BridaVan.AppData.Mcp;
using BridaVan.Cli.Commands.Mcp;
using BridaVan.McpServer.Hosting;
using BridaVan.Persistence;
using BridaVan.Run.Headless;
using BridaVan.TestCenter.Domain;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Xunit;
using File = System.IO.File;

namespace BridaVan.Tests.Mcp;

/// <summary>
/// The server as <c>bridavan mcp</c> composes it (McpCommand.Compose, CliMcpSwitch over this user's settings), served
/// over an in-memory transport: a project created, a test written and read back, the project listed; and refused
/// while the switch is off.
/// </summary>
public sealed class McpProjectFlowTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("bridavan-mcp-").FullName;
    /// <summary>
    /// The override variable is process-wide, so its previous value is kept here and put back in
    /// Dispose.
    /// </summary>
    private readonly string? _userData = Environment.GetEnvironmentVariable(UserLocation.OverrideVariable);

    /// <summary>
    /// Each test gets its own user data folder, so the MCP switch starts off and the recent
    /// projects list starts empty.
    /// </summary>
    public McpProjectFlowTests() => Environment.SetEnvironmentVariable(UserLocation.OverrideVariable, Path.Combine(_temp, "user"));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(UserLocation.OverrideVariable, _userData);
        Directory.Delete(_temp, true);
    }

    private static JsonElement Json(CallToolResult result)
    {
        // IsError may be null or false; only true fails.
        Assert.NotEqual(true, result.IsError);
        return JsonDocument.Parse(Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text).RootElement;
    }

    /// <summary>
    /// Property names are matched without regard to case, so the checks do not depend on how the
    /// server cases its JSON names.
    /// </summary>
    private static string Text(JsonElement json, string name) =>
        json.EnumerateObject().First(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value.GetString()!;

    [Fact]
    public async Task Off_by_default_the_command_refuses_to_start()
    {
        var error = new StringWriter();
        // With the fresh user folder the switch is off, and the command exits with 3 before
        // serving anything.
        Assert.Equal(3, await McpCommand.ExecuteAsync(error, CancellationToken.None));
        Assert.Contains("BridaVan MCP is off", error.ToString());
    }

    [Fact]
    public Task Create_write_read_and_list_a_project_and_refuse_once_switched_off() => ServeAsync(async (client, configuration, services) =>
    {
        var names = (await client.ListToolsAsync()).Select(t => t.Name).ToHashSet();
        foreach (var name in new[] { "create_project", "write_document", "read_document", "list_projects", "read_plan", "list_runs", "get_run", "list_devices" })
            Assert.Contains(name, names);
        // Every tool type the server lists is composed.
        foreach (var type in BridaVanMcpServer.ToolTypes)
            Assert.NotNull(services.GetService(type));

        var folder = Path.Combine(_temp, "shop");
        var created = Json(await client.CallToolAsync("create_project", new Dictionary<string, object?> { ["path"] = folder, ["template"] = "blank" }));
        Assert.Equal(folder, Text(created, "path"));
        // The folder must be a recognised project, not just a folder that exists.
        Assert.True(ProjectScaffold.IsProject(folder));

        const string test = "# Checkout\n\n## Steps\n1. Put a shirt in the cart.\n2. Pay.\n";
        var written = Json(await client.CallToolAsync("write_document", new Dictionary<string, object?> { ["project"] = folder, ["path"] = "tests/checkout.md", ["text"] = test }));
        Assert.Equal(test, File.ReadAllText(Path.Combine(folder, "tests", "checkout.md")));

        var read = Json(await client.CallToolAsync("read_document", new Dictionary<string, object?> { ["project"] = folder, ["path"] = "tests/checkout.md" }));
        Assert.Equal(test, Text(read, "text"));
        // Reading the file back gives the same revision the write returned.
        Assert.Equal(Text(written, "revision"), Text(read, "revision"));

        // A write over a revision that is no longer the file's is refused.
        Json(await client.CallToolAsync("write_document", new Dictionary<string, object?> { ["project"] = folder, ["path"] = "tests/checkout.md", ["text"] = test + "3. See the receipt.\n", ["revision"] = Text(read, "revision") }));
        // The write above already moved the file past this revision, so this write must fail and
        // the receipt line must survive.
        var stale = await client.CallToolAsync("write_document", new Dictionary<string, object?> { ["project"] = folder, ["path"] = "tests/checkout.md", ["text"] = "lost", ["revision"] = Text(read, "revision") });
        Assert.True(stale.IsError);
        Assert.EndsWith("3. See the receipt.\n", File.ReadAllText(Path.Combine(folder, "tests", "checkout.md")));

        var projects = Json(await client.CallToolAsync("list_projects", new Dictionary<string, object?>()));
        // Creating the project through the server records it as recent.
        Assert.Contains(projects.EnumerateArray(), p => Text(p, "path") == folder && Text(p, "source") == "recent");

        // The switch is this user's setting, read on every call.
        await configuration.Config.ChangeAsync<BridaVanMcpConfig>(c => c with { Enabled = false });
        // The switch is turned off mid-session, and the next call fails instead of the session
        // ending.
        var off = await client.CallToolAsync("list_projects", new Dictionary<string, object?>());
        Assert.True(off.IsError);
        Assert.Contains(BridaVanMcpServer.OffMessage, Assert.IsType<TextContentBlock>(Assert.Single(off.Content)).Text);
    });

    /// <summary>Serves the composed server with the switch on, and makes the calls on a new project.</summary>
    private Task ServeAsync(Func<McpClient, string, Task> calls) => ServeAsync(async (client, _, _) =>
    {
        // Every test gets the same folder name, but each one runs in its own temp root.
        var folder = Path.Combine(_temp, "shop");
        Json(await client.CallToolAsync("create_project", new Dictionary<string, object?> { ["path"] = folder, ["template"] = "blank" }));
        await calls(client, folder);
    });

    /// <summary>Serves the server `bridavan mcp` composes, with the switch on, to the calls.</summary>
    private static async Task ServeAsync(Func<McpClient, CliConfiguration, IServiceProvider, Task> calls)
    {
        // The configuration is read from the user folder set in the constructor, not from this
        // user's real settings.
        var configuration = await CliConfiguration.OpenAsync(false, _ => null);
        await configuration.Config.ChangeAsync<BridaVanMcpConfig>(c => c with { Enabled = true });
        await using var services = McpCommand.Compose(configuration).BuildServiceProvider();
        // The server reads toServer and writes toClient, and the client does the reverse.
        Pipe toServer = new(), toClient = new();
        using var stop = new CancellationTokenSource();
        var server = BridaVanMcpServer.RunAsync(
            new StreamServerTransport(toServer.Reader.AsStream(), toClient.Writer.AsStream(), "bridavan"),
            BridaVanMcpServer.Options(BridaVanMcpServer.ToolTypes, services, new CliMcpSwitch(configuration), TextWriter.Null), services, stop.Token);
        // The client is disposed before the server is stopped.
        await using (var client = await McpClient.CreateAsync(new StreamClientTransport(toServer.Writer.AsStream(), toClient.Reader.AsStream())))
            await calls(client, configuration, services);
        stop.Cancel();
        // Waits for the server to stop and ignores its cancellation or fault, so shutting down
        // never fails the test.
        await server.ContinueWith(_ => { });
    }

    [Fact]
    public Task Set_project_setting_saves_reporting_in_the_project() => ServeAsync(async (client, folder) =>
    {
        var set = Json(await client.CallToolAsync("set_project_setting", new Dictionary<string, object?> { ["project"] = folder, ["area"] = "reporting", ["name"] = "createReport", ["value"] = "never" }));
        Assert.Equal("never", Text(set, "value"));
        // The setting is written to the project's bridavan.json, not to the user's settings.
        Assert.Contains("\"never\"", File.ReadAllText(Path.Combine(folder, "bridavan.json")));
    });

    [Fact]
    public Task Get_run_of_an_unknown_id_is_refused_as_not_found() => ServeAsync(async (client, folder) =>
    {
        var unknown = await client.CallToolAsync("get_run", new Dictionary<string, object?> { ["project"] = folder, ["run_id"] = "no-such-run" });
        Assert.True(unknown.IsError);
        // An unknown run id gives an error whose text starts with "NotFound:" rather than an empty
        // result.
        Assert.StartsWith("NotFound:", Assert.IsType<TextContentBlock>(Assert.Single(unknown.Content)).Text);
    });
}
