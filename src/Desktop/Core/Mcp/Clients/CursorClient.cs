using System.Text;
using System.Text.Json.Nodes;
using BridaVan.Desktop.Core.Mcp.Files;
using BridaVan.Shared.Mcp;

namespace BridaVan.Desktop.Core.Mcp.Clients;

/// <summary>
/// Cursor: BridaVan is added through Cursor's own install link, so Cursor asks the user; it is removed from Cursor's
/// settings file.
/// </summary>
public sealed class CursorClient(IMcpFile file, Action<string> openLink) : McpClient
{
    public override string Id => "cursor";

    public override string Name => "Cursor";

    /// <summary>Installed: Cursor's settings folder exists.</summary>
    public override bool IsAvailable => Directory.Exists(Path.GetDirectoryName(file.Path));

    /// <summary>Cursor asks before it takes the server, so it is never repaired behind the user's back.</summary>
    public override bool RepairsSilently => false;

    public override string? EntryCommand() => file.Command();

    public override Task<McpActivation> ActivateAsync(McpEntry entry, CancellationToken cancellationToken = default)
    {
        var config = new JsonObject
        {
            ["command"] = entry.Command,
            ["args"] = new JsonArray([.. McpEntry.Args.Select(a => (JsonNode)a)]),
        };
        var link = "cursor://anysphere.cursor-deeplink/mcp/install?name=" + McpEntry.ServerName
                   + "&config=" + Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(config.ToJsonString())));
        openLink(link);
        return Task.FromResult(new McpActivation(true, "Confirm the installation in Cursor.", link));
    }

    public override Task<McpActivation> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        file.Remove();
        return Task.FromResult(new McpActivation(true, "Cursor picks the change up on its own."));
    }
}
