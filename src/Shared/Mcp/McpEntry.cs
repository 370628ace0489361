using System.Text.Json;
using System.Text.Json.Nodes;

namespace BridaVan.Shared.Mcp;

/// <summary>
/// The bridavan server entry every client is pointed at, in the shape the clients store it.
/// </summary>
public sealed record McpEntry(string Command)
{
    /// <summary>
    /// The server name every client registers the entry under.
    /// </summary>
    public const string ServerName = "bridavan";

    /// <summary>
    /// The arguments the entry launches the CLI with: the MCP server itself.
    /// </summary>
    public static readonly IReadOnlyList<string> Args = ["mcp"];

    /// <summary>
    /// The entry as one command line, for the clients that store it that way.
    /// </summary>
    public string CommandLine => $"\"{Command}\" mcp";

    /// <summary>
    /// The entry as the JSON the JSON-configured clients keep.
    /// </summary>
    public string Json =>
        new JsonObject
        {
            ["mcpServers"] = new JsonObject
            {
                [ServerName] = new JsonObject
                {
                    ["command"] = Command,
                    ["args"] = new JsonArray(McpEntry.Args.Select(arg => (JsonNode)arg).ToArray()),
                },
            },
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
}
