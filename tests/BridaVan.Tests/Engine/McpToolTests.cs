using System.ComponentModel;
using System.Text.Json.Nodes;
using BridaVan.Extending;
using BridaVan.Messages;
using BridaVan.Operations.Run.Engine.Mcp;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;
using Xunit;

namespace BridaVan.Tests.Engine;

public sealed class McpToolTests : IAsyncDisposable
{
    private readonly string _project = Directory.CreateTempSubdirectory("bv-mcp-").FullName;
    /// <summary>
    /// Stays null when a test starts no server. DisposeAsync only disposes a server that was
    /// started.
    /// </summary>
    private WebApplication? _server;

    public async ValueTask DisposeAsync()
    {
        if (_server is not null)
            await _server.DisposeAsync();
        Directory.Delete(_project, true);
    }

    [McpServerToolType]
    public sealed class OrderTools
    {
        /// <summary>
        /// Returns "shipped" only for order 7, so the result proves the argument reached the
        /// server.
        /// </summary>
        [McpServerTool(Name = "order_status"), Description("The status of an order.")]
        public static string OrderStatus([Description("The order number.")] int order) => order == 7 ? "shipped" : "unknown";
    }

    [Fact]
    public async Task A_tool_of_the_projects_mcp_server_is_loaded_and_called()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 picks a free port. The bound address is read back after StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddMcpServer().WithHttpTransport().WithTools<OrderTools>();
        _server = builder.Build();
        _server.MapMcp("/mcp");
        await _server.StartAsync();
        var url = _server.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/mcp";
        // The connector reads this config from the project root.
        new McpConfig { Servers = [new McpServerConfig { Name = "orders", Url = url }] }.Save(_project);

        await using var connections = await McpToolConnector.ConnectAsync(_project, new ExtendingNotices(), CancellationToken.None);
        var tool = Assert.Single(connections.Tools);
        var result = await tool.InvokeAsync(new JsonObject { ["order"] = 7 });

        Assert.Equal("order_status", tool.Name);
        Assert.Equal("shipped", string.Concat(result.Content.OfType<TextBlock>().Select(t => t.Text)));
    }

    [Fact]
    public async Task An_unreachable_server_is_a_notice_when_it_may_fail()
    {
        // A failed connection must not throw. The server adds no tools and leaves a notice
        // instead.
        new McpConfig { Servers = [new McpServerConfig { Name = "gone", Url = "http://127.0.0.1:9/mcp" }] }.Save(_project);
        var notices = new ExtendingNotices();

        await using var connections = await McpToolConnector.ConnectAsync(_project, notices, CancellationToken.None);

        Assert.Empty(connections.Tools);
        Assert.Contains(notices.Items, n => n.Text.Contains("MCP server 'gone' couldn't be connected"));
    }

    [Fact]
    public async Task A_server_that_times_out_is_a_notice_not_a_cancelled_run()
    {
        new McpConfig { Servers = [new McpServerConfig { Name = "slow", Url = "http://127.0.0.1:9/mcp" }] }.Save(_project);
        var notices = new ExtendingNotices();

        // The injected connect throws TaskCanceledException with an inner TimeoutException, as
        // HttpClient does on a timeout. Since the token was never cancelled, this has to count as
        // a connect failure.
        await using var connections = await McpToolConnector.ConnectAsync(_project, notices,
            (_, _, _) => throw new TaskCanceledException("timed out", new TimeoutException()), CancellationToken.None);

        Assert.Empty(connections.Tools);
        Assert.Contains(notices.Items, n => n.Text.Contains("MCP server 'slow' couldn't be connected"));
    }
}
