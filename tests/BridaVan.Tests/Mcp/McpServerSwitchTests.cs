using System.ComponentModel;
using System.IO.Pipelines;
using BridaVan.McpServer.Hosting;
using BridaVan.TestCenter.Domain;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Xunit;

namespace BridaVan.Tests.Mcp;

using McpServer = ModelContextProtocol.Server.McpServer;

/// <summary>The server's shape (BridaVanMcpServer.Options) over an in-memory transport: its switch, its refusals, its schemas.</summary>
public sealed class McpServerSwitchTests
{
    /// <summary>
    /// Registered as a singleton, so the test reads Calls on the same instance the server ran.
    /// </summary>
    [McpServerToolType]
    public sealed class Probe
    {
        /// <summary>
        /// Counts real runs of Echo; while the switch is off it must stay at zero.
        /// </summary>
        public int Calls;

        [McpServerTool(Name = "echo"), Description("Echoes.")]
        public string Echo(McpServer server, string text, CancellationToken cancellationToken)
        {
            Calls++;
            return text;
        }

        [McpServerTool(Name = "refuse")]
        public string Refuse(string path) => throw ProjectOperationException.Refused(ProjectRefusal.NotFound, $"No {path}.");
    }

    private sealed class Switch(bool on) : IBridaVanMcpSwitch
    {
        /// <summary>
        /// A plain mutable field, so a test can turn the switch on in the middle of a session.
        /// </summary>
        public bool On = on;
        public Task<bool> IsOnAsync(CancellationToken cancellationToken = default) => Task.FromResult(On);
    }

    private static async Task<(McpClient Client, Task Server, CancellationTokenSource Stop)> ServeAsync(IServiceProvider services, IBridaVanMcpSwitch mcpSwitch, TextWriter log)
    {
        // Two one-way pipes: the client writes into toServer and reads from toClient, and the
        // server does the opposite.
        Pipe toServer = new(), toClient = new();
        var options = BridaVanMcpServer.Options([typeof(Probe)], services, mcpSwitch, log);
        var stop = new CancellationTokenSource();
        var server = BridaVanMcpServer.RunAsync(
            new StreamServerTransport(toServer.Reader.AsStream(), toClient.Writer.AsStream(), "bridavan"), options, services, stop.Token);
        // Created after RunAsync has started, because creating the client awaits the handshake
        // with the server.
        var client = await McpClient.CreateAsync(new StreamClientTransport(toServer.Writer.AsStream(), toClient.Reader.AsStream()));
        return (client, server, stop);
    }

    [Fact]
    public async Task Off_refuses_every_call_without_running_the_tool_and_on_runs_it()
    {
        var services = new ServiceCollection().AddSingleton<Probe>().BuildServiceProvider();
        var mcpSwitch = new Switch(false);
        var log = new StringWriter();
        var (client, server, stop) = await ServeAsync(services, mcpSwitch, log);
        await using (client)
        {
            Assert.Equal(BridaVanMcpServer.ServerName, client.ServerInfo.Name);
            Assert.NotEmpty(client.ServerInfo.Icons!);

            var tools = await client.ListToolsAsync();
            var echo = Assert.Single(tools, t => t.Name == "echo");
            // The session and the token are bound: a client never sends them.
            var properties = echo.ProtocolTool.InputSchema.GetProperty("properties");
            Assert.True(properties.TryGetProperty("text", out _));
            Assert.False(properties.TryGetProperty("server", out _));
            Assert.False(properties.TryGetProperty("cancellationToken", out _));

            var off = await client.CallToolAsync("echo", new Dictionary<string, object?> { ["text"] = "hi" });
            Assert.True(off.IsError);
            Assert.Equal($"Unavailable: {BridaVanMcpServer.OffMessage}", Assert.IsType<TextContentBlock>(Assert.Single(off.Content)).Text);
            Assert.Equal(0, services.GetRequiredService<Probe>().Calls);

            // The switch is read per call: turned on, the same session serves.
            mcpSwitch.On = true;
            var on = await client.CallToolAsync("echo", new Dictionary<string, object?> { ["text"] = "hi" });
            // IsError may be null on success, so only true counts as a failure.
            Assert.NotEqual(true, on.IsError);
            Assert.Equal("hi", Assert.IsType<TextContentBlock>(Assert.Single(on.Content)).Text);
            Assert.Equal(1, services.GetRequiredService<Probe>().Calls);
        }
        // Cancelling stops the server; ContinueWith absorbs the cancellation so the log can be
        // checked once the server has ended.
        stop.Cancel();
        await server.ContinueWith(_ => { });
        Assert.Contains("bridavan mcp: echo refused, BridaVan MCP is off", log.ToString());
        Assert.Contains("bridavan mcp: echo done", log.ToString());
    }

    [Fact]
    public async Task A_project_refusal_comes_back_as_a_result_naming_its_reason()
    {
        var services = new ServiceCollection().AddSingleton<Probe>().BuildServiceProvider();
        var log = new StringWriter();
        var (client, server, stop) = await ServeAsync(services, new Switch(true), log);
        await using (client)
        {
            var refused = await client.CallToolAsync("refuse", new Dictionary<string, object?> { ["path"] = "tests/a.md" });
            Assert.True(refused.IsError);
            Assert.Equal("NotFound: No tests/a.md.", Assert.IsType<TextContentBlock>(Assert.Single(refused.Content)).Text);
            Assert.Equal("NotFound", refused.StructuredContent!.Value.GetProperty("Reason").GetString());
        }
        stop.Cancel();
        await server.ContinueWith(_ => { });
        Assert.Contains("bridavan mcp: refuse refused", log.ToString());
    }
}
