using BlazorBlueprint.Components;
using BridaVan.Desktop.Core.Mcp;
using BridaVan.Shared.Mcp;
using BridaVan.Tests.Settings;
using BridaVan.UI.Components.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using Xunit;

namespace BridaVan.Tests.UI;

public class BridaVanMcpCardTests
{
    [Fact]
    public async Task A_client_on_an_older_command_shows_as_moved_and_one_with_broken_json_as_unreadable()
    {
        using var temp = new TempFolder();
        // This first instance registers codex with the command at /old/bridavan under the shared
        // home folder.
        var old = new BridaVanMcpClients("/old/bridavan", fromTemporaryLocation: false, temp.Sub("home"), cliFolder: temp.Sub("no-tools"), openLink: _ => { });
        await old.Clients.Single(c => c.Id == "codex").ActivateAsync(old.Entry!);
        var gemini = Path.Combine(temp.Path, "home", ".gemini", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(gemini)!);
        // The gemini settings file is left unparsable on purpose.
        File.WriteAllText(gemini, "{ not json");
        // This uses the same home and tools folders but a new command path, so the codex entry
        // written above now points elsewhere.
        var clients = new BridaVanMcpClients("/new/bridavan", fromTemporaryLocation: false, temp.Sub("home"), cliFolder: temp.Sub("no-tools"), openLink: _ => { });

        await using var services = new ServiceCollection()
            .AddBlazorBlueprintComponents()
            .AddSingleton<IBridaVanMcpClients>(clients)
            .AddSingleton<IJSRuntime, StaticRender.NoJs>()
            .BuildServiceProvider();
        var html = await StaticRender.HtmlAsync<BridaVanMcpCard>(services);

        Assert.Contains("Starts bridavan mcp of a copy of BridaVan Desktop that moved or is gone.", html);
        Assert.Contains("Its configuration file is no valid JSON. Fix it in the client first.", html);
        // Neither client may be shown as using this app's own command.
        Assert.DoesNotContain("Starts bridavan mcp of this app.", html);
    }
}
