using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BridaVan.App;
using BridaVan.TestCenter.Domain;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace BridaVan.McpServer.Hosting;
using McpServer = ModelContextProtocol.Server.McpServer;

/// <summary>
/// The shape every BridaVan MCP surface shares: which tools it carries, the server's identity, and their switch.
/// </summary>
public static class BridaVanMcpServer
{
    /// <summary>
    /// The name a client addresses the server by.
    /// </summary>
    public const string ServerName = "bridavan";

    /// <summary>
    /// Answered in every tool's place while the switch is off.
    /// </summary>
    public const string OffMessage = "BridaVan MCP is off. Turn it on in BridaVan Desktop → Settings → CLI & MCP, or run: bridavan config set bridavanMcp.enabled true";

    /// <summary>
    /// Sent to every client as the server's instructions; the confirm=true rule is handled by the
    /// tools, not by this class.
    /// </summary>
    private const string Instructions =
        "BridaVan tests user interfaces with an AI agent. Read a project's authoring guide before you write a test. A refused call names its reason and what to ask the user; do not retry it unchanged. Long work (a run, a report, a Forge, a Dreaming pass) returns an id: poll it. Work that cannot be undone or changes a setup asks the user; when your client cannot ask, the call is refused until you asked the user and call again with confirm=true.";

    /// <summary>
    /// The options a surface serves with: <paramref name="toolTypes"/> are the classes its session resolves its tools from, and <paramref name="services"/> resolves them. <paramref name="mcpSwitch"/> is checked per call; every call is logged.
    /// </summary>
    public static McpServerOptions Options(IEnumerable<Type> toolTypes, IServiceProvider services, IBridaVanMcpSwitch mcpSwitch, TextWriter log)
    {
        // Tools are added one by one so the collection holds the RefusingTool wrappers built by
        // McpToolCatalog.
        var tools = new McpServerPrimitiveCollection<McpServerTool>(null);
        foreach (var tool in McpToolCatalog.Tools(toolTypes, services))
        {
            tools.Add(tool);
        }
        return new()
        {
            ServerInfo = new Implementation
            {
                Name = ServerName,
                Title = "BridaVan",
                Version = AppVersion.Version,
                Description = "Work with your BridaVan projects: create and open them, their devices, tests, plans, runs, reports, triggers, the Forges and Dreaming.",
                WebsiteUrl = "https://www.vendor.example",
                Icons = ServerIcons.All,
            },
            ServerInstructions = Instructions,
            ToolCollection = tools,
            Filters =
            {
                Request =
                {
                    CallToolFilters =
                    {
                        next => async (context, cancellationToken) =>
                        {
                            // A request without params is logged as "?" rather than failing the
                            // filter.
                            var name = context.Params?.Name ?? "?";
                            // The switch is read on every call, so turning it on or off takes
                            // effect without restarting the server.
                            if (!await mcpSwitch.IsOnAsync(cancellationToken).ConfigureAwait(false))
                            {
                                await log.WriteLineAsync($"bridavan mcp: {name} refused, BridaVan MCP is off").ConfigureAwait(false);
                                // While off, the tool is never invoked; the reply is a refusal
                                // carrying OffMessage.
                                return RefusingTool.Refused(ProjectRefusal.Unavailable, OffMessage);
                            }
                            // Each result is logged by IsError, so a tool that answers with an
                            // error shows as refused, not done.
                            var result = await next(context, cancellationToken).ConfigureAwait(false);
                            await log.WriteLineAsync($"bridavan mcp: {name} {(result.IsError == true ? "refused" : "done")}").ConfigureAwait(false);
                            return result;
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// Serves until the client closes <paramref name="transport"/>.
    /// </summary>
    public static async System.Threading.Tasks.Task RunAsync(ITransport transport, McpServerOptions options, IServiceProvider services, CancellationToken cancellationToken)
    {
        // Disposing the server at the end of RunAsync releases the session when the client closes
        // the transport or the token is cancelled.
        await using var server = McpServer.Create(transport, options, null, services);
        await server.RunAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The classes the server's own assembly declares with tools (<see cref="McpServerToolTypeAttribute"/>), in a stable order.
    /// </summary>
    public static IReadOnlyList<Type> ToolTypes { get; } = McpToolCatalog.ToolTypes([typeof(BridaVanMcpServer).Assembly]);
}

/// <summary>
/// Reading an assembly's tools, so a surface's own declarations are served next to the server's without being copied.
/// </summary>
public static class McpToolCatalog
{
    /// <summary>
    /// The classes in <paramref name="assemblies"/> that declare tools.
    /// </summary>
    public static IReadOnlyList<Type> ToolTypes(IEnumerable<Assembly> assemblies) =>
        [..assemblies.SelectMany(a => a.GetTypes()).Where(t =>
            t is { IsClass: true, IsAbstract: false } && t.IsDefined(typeof(McpServerToolTypeAttribute), inherit: false)).OrderBy(t => t.FullName, StringComparer.Ordinal)];

    /// <summary>
    /// The tools a surface serves: one per method of its tool types that declares <see cref="McpServerToolAttribute"/>.
    /// </summary>
    public static IReadOnlyList<McpServerTool> Tools(IEnumerable<Type> toolTypes, IServiceProvider services) =>
        [..toolTypes.SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
            .Where(m => m.IsDefined(typeof(McpServerToolAttribute), inherit: false))
            .Select(method =>
                new RefusingTool(
                    McpServerTool.Create(
                        method,
                        _ => services.GetRequiredService(type),
                        new McpServerToolCreateOptions { Services = services }),
                    BoundParameters(method))))];

    // The parameters a client never sends: the session's own, and cancellation.
    private static string[] BoundParameters(MethodInfo method) =>
        [.. method.GetParameters().Where(p => p.ParameterType == typeof(McpServer) || p.ParameterType == typeof(CancellationToken)).Select(p => p.Name).OfType<string>()];
}
