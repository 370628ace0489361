// Starts the host stand-ins on loopback: `dotnet run --project stubs/Hosts -- all` or any of
// signin, hub, licence, model, controller, each optionally followed by --port N.
using BridaVan.Stubs.Hosts;
using Microsoft.Extensions.Hosting;

var hosts = new List<(string Name, int Port)>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--port" && hosts.Count > 0 && i + 1 < args.Length)
        hosts[^1] = (hosts[^1].Name, int.Parse(args[++i]));
    else if (args[i] == "all")
        hosts.AddRange(Stands.Names.Select(n => (n, Stands.DefaultPort(n))));
    else if (Stands.Names.Contains(args[i]))
        hosts.Add((args[i], Stands.DefaultPort(args[i])));
    else
    {
        Console.Error.WriteLine($"usage: Hosts [all | {string.Join(" | ", Stands.Names)} [--port N]]...");
        return 2;
    }
}
if (hosts.Count == 0) hosts.AddRange(Stands.Names.Select(n => (n, Stands.DefaultPort(n))));

var apps = new List<Microsoft.AspNetCore.Builder.WebApplication>();
foreach (var (name, port) in hosts)
{
    // A model stand-in started here is the one the hub hands hosted inference on to.
    var model = hosts.FirstOrDefault(h => h.Name == "model");
    var app = Stands.Build(name, port, model.Name is null ? null : $"http://127.0.0.1:{model.Port}/");
    await app.StartAsync();
    Console.WriteLine($"{name}: {string.Join(", ", app.Urls)}");
    apps.Add(app);
}
if (apps.Any(a => a.Services.GetService(typeof(Hub)) is not null))
    Console.WriteLine($"hub: BRIDAVAN_WORKSPACE_ID={Hub.WorkspaceId} BRIDAVAN_TOKEN={Hub.Token}");
await Task.WhenAll(apps.Select(a => a.WaitForShutdownAsync()));
return 0;
