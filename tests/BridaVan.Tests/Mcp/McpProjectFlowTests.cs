using System.IO.Pipelines;
using System.Text.Json;
using BridaVan.AppData.Storage;
using BridaVan.McpServer.Hosting;
using BridaVan.Projects.Devices;
using BridaVan.Projects.Plans;
using BridaVan.Projects.Runs;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Xunit;
using File = System.IO.File;

namespace BridaVan.Tests.Mcp;

/// <summary>
/// The server's own tools (BridaVanMcpServer.ToolTypes) served as <c>bridavan mcp</c> serves them, over an in-memory
/// transport: a project created, a test written and read back, the project listed.
/// </summary>
public sealed class McpProjectFlowTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("bridavan-mcp-").FullName;

    public void Dispose() => Directory.Delete(_temp, true);

    private sealed class Switch(bool on) : IBridaVanMcpSwitch
    {
        public bool On = on;
        public Task<bool> IsOnAsync(CancellationToken cancellationToken = default) => Task.FromResult(On);
    }

    // The registrations McpCommand.Compose makes for these tools; the run and device ports are not reached by them.
    private ServiceProvider Compose()
    {
        var services = new ServiceCollection()
            .AddSingleton(_ => new RecentProjectsStore(new FileLocalStorage(Path.Combine(_temp, "data"))))
            .AddSingleton<ProjectCreation>()
            .AddSingleton(_ => new PlanService(null!))
            .AddSingleton(_ => new ProjectDevices(null!, null!))
            .AddSingleton(_ => new ProjectRuns(null!, null!));
        foreach (var type in BridaVanMcpServer.ToolTypes)
            services.AddSingleton(type);
        return services.BuildServiceProvider();
    }

    private static JsonElement Json(CallToolResult result)
    {
        Assert.NotEqual(true, result.IsError);
        return JsonDocument.Parse(Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text).RootElement;
    }

    private static string Text(JsonElement json, string name) =>
        json.EnumerateObject().First(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Value.GetString()!;

    [Fact]
    public async Task Create_write_read_and_list_a_project_and_refuse_while_off()
    {
        await using var services = Compose();
        var mcpSwitch = new Switch(true);
        Pipe toServer = new(), toClient = new();
        using var stop = new CancellationTokenSource();
        var server = BridaVanMcpServer.RunAsync(
            new StreamServerTransport(toServer.Reader.AsStream(), toClient.Writer.AsStream(), "bridavan"),
            BridaVanMcpServer.Options(BridaVanMcpServer.ToolTypes, services, mcpSwitch, TextWriter.Null), services, stop.Token);
        await using (var client = await McpClient.CreateAsync(new StreamClientTransport(toServer.Writer.AsStream(), toClient.Reader.AsStream())))
        {
            var names = (await client.ListToolsAsync()).Select(t => t.Name).ToHashSet();
            foreach (var name in new[] { "create_project", "open_project", "write_document", "read_document", "list_projects", "read_plan", "save_plan", "list_runs", "get_run", "list_devices" })
                Assert.Contains(name, names);

            var folder = Path.Combine(_temp, "shop");
            var created = Json(await client.CallToolAsync("create_project", new Dictionary<string, object?> { ["path"] = folder, ["template"] = "blank" }));
            Assert.Equal(folder, Text(created, "path"));
            Assert.True(ProjectScaffold.IsProject(folder));

            var unknown = await client.CallToolAsync("create_project", new Dictionary<string, object?> { ["path"] = Path.Combine(_temp, "x"), ["template"] = "fancy" });
            Assert.True(unknown.IsError);
            Assert.StartsWith("InvalidValue:", Assert.IsType<TextContentBlock>(Assert.Single(unknown.Content)).Text);

            const string test = "# Checkout\n\n## Steps\n1. Put a shirt in the cart.\n2. Pay.\n";
            var written = Json(await client.CallToolAsync("write_document", new Dictionary<string, object?> { ["project"] = folder, ["path"] = "tests/checkout.md", ["text"] = test }));
            var revision = Text(written, "revision");
            Assert.Equal(test, File.ReadAllText(Path.Combine(folder, "tests", "checkout.md")));

            var read = Json(await client.CallToolAsync("read_document", new Dictionary<string, object?> { ["project"] = folder, ["path"] = "tests/checkout.md" }));
            Assert.Equal(test, Text(read, "text"));
            Assert.Equal(revision, Text(read, "revision"));

            // A write over a revision that is no longer the file's is refused; the one read_document gave goes through.
            var changed = Json(await client.CallToolAsync("write_document", new Dictionary<string, object?> { ["project"] = folder, ["path"] = "tests/checkout.md", ["text"] = test + "3. See the receipt.\n", ["revision"] = revision }));
            var stale = await client.CallToolAsync("write_document", new Dictionary<string, object?> { ["project"] = folder, ["path"] = "tests/checkout.md", ["text"] = "lost", ["revision"] = revision });
            Assert.True(stale.IsError);
            Assert.NotEqual(revision, Text(changed, "revision"));
            Assert.EndsWith("3. See the receipt.\n", File.ReadAllText(Path.Combine(folder, "tests", "checkout.md")));

            var projects = Json(await client.CallToolAsync("list_projects", new Dictionary<string, object?>()));
            Assert.Contains(projects.EnumerateArray(), p => Text(p, "path") == folder && Text(p, "source") == "recent");

            mcpSwitch.On = false;
            var off = await client.CallToolAsync("list_projects", new Dictionary<string, object?>());
            Assert.True(off.IsError);
            Assert.Contains(BridaVanMcpServer.OffMessage, Assert.IsType<TextContentBlock>(Assert.Single(off.Content)).Text);
        }
        stop.Cancel();
        await server.ContinueWith(_ => { });
    }
}
