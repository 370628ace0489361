using BridaVan.Desktop.Core.Mcp.Files;
using BridaVan.Shared.Mcp;

namespace BridaVan.Desktop.Core.Mcp.Clients;

/// <summary>
/// A client whose settings file BridaVan edits itself (Claude, Copilot). Where the client may keep its file in more
/// than one place, every place the client is installed at is written.
/// </summary>
public sealed class FileClient(string id, string name, IReadOnlyList<IMcpFile> files, string afterChange, bool repairSilently) : McpClient
{
    public override string Id => id;

    public override string Name => name;

    /// <summary>Installed: the folder of one of its files exists.</summary>
    public override bool IsAvailable => Installed.Any();

    public override bool RepairsSilently => repairSilently;

    public override string? EntryCommand() => Installed.Select(f => f.Command()).FirstOrDefault(c => c is not null);

    public override Task<McpActivation> ActivateAsync(McpEntry entry, CancellationToken cancellationToken = default)
    {
        foreach (var file in Targets)
        {
            file.Write(entry);
        }

        return Task.FromResult(new McpActivation(true, afterChange));
    }

    public override Task<McpActivation> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        foreach (var file in Targets)
        {
            file.Remove();
        }

        return Task.FromResult(new McpActivation(true, afterChange));
    }

    private IEnumerable<IMcpFile> Installed => files.Where(f => Directory.Exists(Path.GetDirectoryName(f.Path)));

    private IEnumerable<IMcpFile> Targets => Installed.Any() ? Installed : files.Take(1);
}
