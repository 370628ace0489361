using BridaVan.AppData.Models;
using BridaVan.AppData.Storage;
using BridaVan.Desktop.Core;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Shared;
using BridaVan.Shared.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BridaVan.Tests.Settings;

/// <summary>A project part's model in the desktop: 023 ModelProviderService on 038 AppRunSources.</summary>
public sealed class FeatureModelTests
{
    [Fact]
    public async Task A_part_asked_without_a_scope_while_a_project_is_open_gets_the_apps_model()
    {
        using var temp = new TempFolder();
        var local = new FileLocalStorage(temp.Sub("data", "local"));
        var services = new ServiceCollection();
        var config = services.AddBridaVanConfiguration(local, new MemoryStorage(), typeof(FeatureModelTests).Assembly, new ConfigurationBuilder().Build());
        // ModelProviderConfig is registered over the same configuration and local storage as the
        // app.
        await using var provider = services.AddSingleton(new ModelProviderConfig(config, local)).BuildServiceProvider();
        // A project is open: the tracker holds the shop folder as its root.
        provider.GetRequiredService<ProjectRootTracker>().Set(temp.Sub("shop"));

        // As 039 ForgeModelClient asks for TestForge, PromptForge and the commit message.
        var workspace = new WorkspaceState();
        workspace.SetWorkspace(new WorkspaceDto { Id = Guid.NewGuid(), Name = "Shop" });
        var models = new ModelProviderService(new AppRunSources(new TokenProvider { AuthorizationHeader = "token" }, workspace, provider, config));
        // The scope is null even though a project is open. The answer must come from the app's
        // model, which with empty settings is the hub's.
        var resolved = await models.ForFeatureAsync(null, "Forge");

        Assert.Equal(RunModelRules.HubProviderLabel, resolved.ProviderLabel);
    }
}
