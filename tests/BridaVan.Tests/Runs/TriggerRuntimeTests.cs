using BridaVan.Devices.Services;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Host;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Shared;
using BridaVan.TestCenter.Services;
using Xunit;

namespace BridaVan.Tests.Runs;

public sealed class TriggerRuntimeTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("bv-trig-").FullName;

    [Fact]
    public async Task A_due_clock_trigger_fires_its_test_as_a_scheduled_run_and_records_the_outcome()
    {
        Directory.CreateDirectory(Path.Combine(_root, "tests"));
        File.WriteAllText(Path.Combine(_root, "tests", "login.md"), "# Login\n");
        var devices = new DeviceProfileService();
        // The first built-in profile; the trigger and the run must carry its id.
        var device = devices.Profiles[0];
        var scope = new FixedProjectScope(_root);
        // One lease, held as the run host, is shared by the triggers and the runtime that polls
        // them.
        var lease = new TriggerLease(TriggerHolder.RunHost);
        using var triggers = new ProjectTriggers(scope, lease);
        triggers.Add(new ClockTrigger { Id = "every-hour", TargetPath = "tests/login.md", ProfileId = device.Id, Mode = "interval" });
        // Saved before the runtime is built, so the trigger is in the project folder when polling
        // begins.
        await triggers.SaveAsync();

        using var queue = new RunQueue(new PassingDispatch(), scope);
        var firer = new TriggerFirer(triggers, new HostTriggerRunStarter(devices.FindById, queue, _root));
        // Polls every 100 ms.
        using var runtime = new TriggerRuntime(scope, [new ClockTriggerPoller(triggers, firer)], lease, TimeSpan.FromMilliseconds(100));

        // LastOutcome stays empty until the firer records the result of a finished run.
        await Until(() => triggers.Triggers.Single().LastOutcome.Length > 0);

        var run = Assert.Single(queue.GetRuns());
        // The trigger's relative TargetPath is turned into a full path under the project root.
        Assert.Equal((RunSource.Scheduled, Path.Combine(_root, "tests", "login.md"), device.Id), (run.Source, run.Target, run.ProfileId));
        // The outcome is the summary PassingDispatch completes with.
        Assert.Equal("passed", triggers.Triggers.Single().LastOutcome);
        Assert.NotNull(triggers.Triggers.Single().LastRunUtc);
    }

    [Fact]
    public async Task The_run_host_fires_its_watched_projects_trigger_on_the_projects_device_in_that_project()
    {
        var orderFile = Path.Combine(_root, "order.json");
        Directory.CreateDirectory(Path.Combine(_root, "tests"));
        File.WriteAllText(Path.Combine(_root, "tests", "login.md"), "# Login\n");
        var projects = new WatchedProjectStore(new RunHostPipeTests.MemoryStorage());
        // Only a watched project is loaded by the host.
        await projects.SetAsync(_root, watched: true);
        // These triggers only write the trigger file; they are disposed before the host builds its
        // own over the same folder.
        using (var triggers = new ProjectTriggers(new FixedProjectScope(_root), new TriggerLease(TriggerHolder.RunHost)))
        {
            triggers.Add(new ClockTrigger { Id = "every-minute", TargetPath = "tests/login.md", ProfileId = "web", Mode = "interval", EveryMinutes = 1 });
            await triggers.SaveAsync();
        }

        using var host = new RunHost(new RunHostParts("9.9.9", RunWorkerTests.Worker(orderFile, "{}"), projects, new DeviceProfileService(),
            root => root == _root ? [RunWorkerTests.Device("web")] : [], _ => null, null, TimeSpan.FromMilliseconds(100),
            () => Task.FromResult<RunHostSignIn?>(null)));
        await host.ReloadProjectsAsync(CancellationToken.None);
        // The worker writes its order line on start, so a non-empty file means the trigger fired.
        await RunWorkerTests.Until(() => File.Exists(orderFile) && File.ReadAllText(orderFile).Length > 0);

        var order = RunOrder.FromLine(File.ReadAllLines(orderFile)[0]);
        Assert.Equal((_root, "web", RunSource.Scheduled), (order.ProjectRoot, order.DeviceId, order.Origin));
        // Shut down and wait for the run to end before Dispose deletes the folder.
        await host.ShutdownAsync(CancellationToken.None);
        await Assert.Single(host.Queue.GetRuns()).Completion.WaitAsync(TimeSpan.FromSeconds(20));
    }

    private static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition did not hold in time.");
            await Task.Delay(50);
        }
    }

    public void Dispose()
    {
        // The firer saves a trigger's outcome after its run has ended, so a save may still be landing in the folder.
        for (var attempt = 0; ; attempt++)
        {
            // Up to 20 retries 100 ms apart, about two seconds; after that the IOException
            // escapes.
            try { Directory.Delete(_root, recursive: true); return; }
            catch (IOException) when (attempt < 20) { Thread.Sleep(100); }
        }
    }

    /// <summary>A dispatch whose runs pass at once.</summary>
    private sealed class PassingDispatch : IRunDispatch
    {
        public Task DispatchAsync(Operations.Run.Services.Runs.Run run)
        {
            // Running is marked before completing, the same order a real dispatch follows.
            run.MarkRunning();
            run.Complete(true, "passed");
            return Task.CompletedTask;
        }

        public Task CancelAsync(Operations.Run.Services.Runs.Run run) => Task.CompletedTask;
    }
}
