using System.Text.Json;
using BridaVan.Devices.Services;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Host;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Shared.Storage;
using Xunit;

namespace BridaVan.Tests.Runs;

public sealed class RunHostPipeTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("bv-host-").FullName;

    [Fact]
    public async Task The_run_host_answers_its_status_and_takes_a_run_over_its_pipe()
    {
        // The single row the worker prints; ReadConversationAsync must return exactly this.
        var row = ConversationRowLine.ToLine(new ChatMessage("assistant", JsonSerializer.SerializeToElement("Checking the cart.")));
        // The host reports this Version in its status, and every project gets the "pc" device the
        // order names.
        var parts = new RunHostParts(
            Version: "9.9.9",
            WorkerCommand: RunWorkerTests.Worker(Path.Combine(_root, "order.json"), row),
            Projects: new WatchedProjectStore(new MemoryStorage()),
            Devices: new DeviceProfileService(),
            ProfilesOf: _ => [RunWorkerTests.Device()],
            SecretsOf: _ => null,
            Configuration: null,
            TriggerInterval: null,
            SignInOf: () => Task.FromResult<RunHostSignIn?>(null));
        using var host = new RunHost(parts);
        using var stop = new CancellationTokenSource();
        var serving = RunHostPipe.ServeAsync(host, stop.Token);
        // The pipe is already being served; connecting waits up to five seconds for it.
        using var client = await RunHostPipe.ConnectAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
        Assert.NotNull(client);

        var status = await client.Host.GetStatusAsync(CancellationToken.None);
        // Nothing has been queued yet, so there are zero active runs.
        Assert.Equal(("9.9.9", 0), (status.Version, status.ActiveRuns));

        var order = new RunOrder(_root, Path.Combine(_root, "tests", "cart.md"), null, "pc", Path.Combine(_root, "out"),
            RunSource.Cli, "test", "cart", null, "run-1");
        // Enqueue answers with the run id the order carries.
        Assert.Equal("run-1", await client.Host.EnqueueAsync(order, CancellationToken.None));
        // Waits until the worker's row has reached the run before listing runs and reading rows.
        await RunWorkerTests.Until(() => host.Queue.Get("run-1")?.GetMessages().Count > 0);

        var listed = Assert.Single(await client.Host.ListRunsAsync(CancellationToken.None));
        Assert.Equal(("run-1", "pc", RunSource.Cli), (listed.RunId, listed.ProfileId, listed.Source));
        var rows = await client.Host.ReadConversationAsync("run-1", 0, CancellationToken.None);
        Assert.Equal("Checking the cart.", JsonSerializer.Deserialize<ChatMessage>(Assert.Single(rows))!.AsText());

        await client.Host.CancelRunAsync("run-1", CancellationToken.None);
        // Cancel only asks; waiting on Completion makes sure the worker has ended before the
        // folder is deleted.
        await host.Queue.Get("run-1")!.Completion.WaitAsync(TimeSpan.FromSeconds(20));
        // The server is stopped and awaited so it does not outlive the test.
        await stop.CancelAsync();
        await serving;
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// An in-memory ILocalStorage, also used by TriggerRuntimeTests; a missing key reads as null.
    /// </summary>
    internal sealed class MemoryStorage : ILocalStorage
    {
        private readonly Dictionary<string, string> _values = [];
        public Task<string?> GetAsync(string key) => Task.FromResult(_values.GetValueOrDefault(key));
        public Task SetAsync(string key, string value) { _values[key] = value; return Task.CompletedTask; }
        public Task RemoveAsync(string key) { _values.Remove(key); return Task.CompletedTask; }
    }
}
