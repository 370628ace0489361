// The host stand-ins' common start: one loopback web application per host.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BridaVan.Stubs.Hosts;

public static class Stands
{
    public static readonly string[] Names = ["signin", "hub", "licence", "model", "controller"];

    /// <summary>Ports the README's settings point at; the controller's is AgentOS's own default.</summary>
    public static int DefaultPort(string name) => name switch
    {
        "signin" => 5101, "hub" => 5102, "licence" => 5103, "model" => 5104, "controller" => 23000,
        _ => throw new ArgumentException(name),
    };

    /// <summary>The stand-in <paramref name="name"/> on 127.0.0.1:<paramref name="port"/> (0: any free port), not started.</summary>
    public static WebApplication Build(string name, int port, string? modelUrl = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders().AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Warning)
            .AddFilter("BridaVan.Stubs", LogLevel.Information);
        builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, port,
            o => o.Protocols = name == "controller" ? HttpProtocols.Http2 : HttpProtocols.Http1));
        if (name == "controller") builder.Services.AddGrpc();
        if (name == "hub") builder.Services.AddSingleton(new Hub(modelUrl
            ?? Environment.GetEnvironmentVariable("STUB_MODEL_URL") ?? $"http://127.0.0.1:{DefaultPort("model")}/"));
        builder.Services.AddSingleton<Controller.Screen>();
        var app = builder.Build();
        switch (name)
        {
            case "signin": SignIn.Map(app); break;
            case "hub": app.Services.GetRequiredService<Hub>().Map(app); break;
            case "licence": Licence.Map(app); break;
            case "model": Model.Map(app); break;
            case "controller": app.MapGrpcService<Controller>(); break;
            default: throw new ArgumentException($"no stand-in named {name}");
        }
        return app;
    }
}
