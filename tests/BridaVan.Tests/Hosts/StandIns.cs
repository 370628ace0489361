using BridaVan.Stubs.Hosts;
using Microsoft.AspNetCore.Builder;

namespace BridaVan.Tests.Hosts;

/// <summary>Starts one of stubs/Hosts' stand-ins on a free loopback port for the length of a test.</summary>
internal sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication _app;

    private StandIn(WebApplication app) => _app = app;

    public string Url => _app.Urls.First() + "/";

    public static async Task<StandIn> StartAsync(string name, string? modelUrl = null)
    {
        var app = Stands.Build(name, 0, modelUrl);
        await app.StartAsync();
        return new StandIn(app);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
