using BridaVan.Shared.Mcp;

namespace BridaVan.Desktop.Core.Mcp.Clients;

/// <summary>
/// A client driven through its own command: Claude Code, Codex, Gemini.
/// </summary>
public sealed class CliClient(string id, string name, ClientCli cli, ClientCommands commands, Files.IMcpFile file, string afterChange, bool fallback) : McpClient
{
    /// <inheritdoc />
    public override string Id => id;

    /// <inheritdoc />
    public override string Name => name;

    /// <inheritdoc />
    public override string? EntryCommand() => file.Command();

    /// <inheritdoc />
    public override async Task<McpActivation> ActivateAsync(McpEntry entry, CancellationToken cancellationToken = default)
    {
        // With no command line found, the settings file is edited directly only where fallback is
        // allowed.
        if (cli.Find() is null)
        {
            return Fallback(() => file.Write(entry), commands.Add(entry));
        }

        var (success, output) = await cli.RunAsync(commands.Add(entry), cancellationToken);

        return success
            ? new McpActivation(true, afterChange)
            : Failed(output, commands.Add(entry));
    }

    /// <inheritdoc />
    public override async Task<McpActivation> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        if (cli.Find() is null)
        {
            return Fallback(file.Remove, commands.Remove);
        }

        var (success, output) = await cli.RunAsync(commands.Remove, cancellationToken);

        return success
            ? new McpActivation(true, afterChange)
            : Failed(output, commands.Remove);
    }

    /// <inheritdoc />
    public override async Task<McpActivation> RepairAsync(McpEntry entry, CancellationToken cancellationToken = default)
    {
        // These commands refuse to replace a server of the same name, so it is taken out first.
        if (cli.Find() is null)
        {
            return Fallback(() => file.Write(entry), commands.Add(entry));
        }

        // The result of the remove is ignored, since there may be nothing to remove.
        await cli.RunAsync(commands.Remove, cancellationToken);

        return await ActivateAsync(entry, cancellationToken);
    }

    private McpActivation Fallback(Action edit, IReadOnlyList<string> arguments)
    {
        if (!fallback)
        {
            // Without a fallback, the user is given the command to run themselves.
            return new McpActivation(
                false,
                cli.Name + " was not found. Run this in a terminal: " + CommandLine(arguments));
        }

        edit();

        return new McpActivation(true, afterChange);
    }

    private McpActivation Failed(string output, IReadOnlyList<string> arguments)
        => new(false, output + " Run this in a terminal instead: " + CommandLine(arguments));

    // The command exactly as it would be typed: quoted where an argument would part on its own.
    private string CommandLine(IReadOnlyList<string> arguments)
        => string.Join(' ', new[] { cli.Name }
            .Concat(arguments.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a)));
}
