using System.Text.Json.Nodes;
using BridaVan.Desktop.Core.Mcp;
using BridaVan.Shared.Mcp;
using Xunit;

namespace BridaVan.Tests.Settings;

public sealed class McpClientsTests
{
    /// <summary>
    /// Home is a temporary folder and the tools folder is empty, so no client's tool is installed.
    /// Opening a link does nothing.
    /// </summary>
    private static BridaVanMcpClients ClientsIn(TempFolder temp, string cli) =>
        new(cli, fromTemporaryLocation: false, temp.Sub("home"), cliFolder: temp.Sub("no-tools"), openLink: _ => { });

    [Fact]
    public async Task The_server_is_registered_in_the_json_and_toml_files_of_clients_whose_tool_is_not_installed()
    {
        using var temp = new TempFolder();
        var clients = ClientsIn(temp, "/opt/bridavan/bridavan");
        var entry = clients.Entry!;
        var codex = clients.Clients.Single(c => c.Id == "codex");
        var gemini = clients.Clients.Single(c => c.Id == "gemini");

        Assert.True((await codex.ActivateAsync(entry)).Done);
        Assert.True((await gemini.ActivateAsync(entry)).Done);

        var toml = File.ReadAllText(Path.Combine(temp.Path, "home", ".codex", "config.toml"));
        // The TOML table must be written with \n line breaks, with the "mcp" argument after the
        // command.
        Assert.Contains("[mcp_servers.bridavan]\ncommand = \"/opt/bridavan/bridavan\"\nargs = [\"mcp\"]", toml);
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(temp.Path, "home", ".gemini", "settings.json")))!;
        Assert.Equal("/opt/bridavan/bridavan", (string?)json["mcpServers"]!["bridavan"]!["command"]);
        Assert.Equal(McpClientState.Activated, codex.StateFor(entry));
        Assert.Equal(McpClientState.Activated, gemini.StateFor(entry));

        // After deactivation the state must read NotActivated again.
        await codex.DeactivateAsync();
        Assert.Equal(McpClientState.NotActivated, codex.StateFor(entry));
    }

    [Fact]
    public async Task A_client_holding_an_older_command_is_repaired_silently_and_one_without_it_is_left_alone()
    {
        using var temp = new TempFolder();
        var old = ClientsIn(temp, "/old/bridavan");
        // Registered first under the old command, as an earlier install would have left it.
        await old.Clients.Single(c => c.Id == "gemini").ActivateAsync(old.Entry!);
        var settings = Path.Combine(temp.Path, "home", ".gemini", "settings.json");
        var root = JsonNode.Parse(File.ReadAllText(settings))!.AsObject();
        // A setting of the user's own, which the repair must keep.
        root["theme"] = "dark";
        File.WriteAllText(settings, root.ToJsonString());

        var current = ClientsIn(temp, "/new/bridavan");
        // Nothing handed back: the stale command is rewritten without asking the user.
        var handedBack = await current.RepairAsync();

        Assert.Empty(handedBack);
        var repaired = JsonNode.Parse(File.ReadAllText(settings))!;
        Assert.Equal("/new/bridavan", (string?)repaired["mcpServers"]!["bridavan"]!["command"]);
        Assert.Equal("dark", (string?)repaired["theme"]);
        // Codex was never registered, so the repair must not create its file.
        Assert.False(File.Exists(Path.Combine(temp.Path, "home", ".codex", "config.toml")));
    }
}
