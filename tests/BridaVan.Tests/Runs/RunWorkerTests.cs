using System.Text.Json;
using BridaVan.Devices.Declarations;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Host;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Shared;
using Xunit;

namespace BridaVan.Tests.Runs;

public sealed class RunWorkerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("bv-runs-").FullName;

    /// <summary>
    /// Name is the id in upper case, which the busy reason quotes: "pc" shows as 'PC'.
    /// </summary>
    internal static DeviceProfile Device(string id = "pc") => new() { Kind = "computer", Id = id, Name = id.ToUpperInvariant() };

    /// <summary>
    /// Polls every 50 ms and throws a TimeoutException once the deadline (20 seconds by default)
    /// has passed.
    /// </summary>
    internal static async Task Until(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition did not hold in time.");
            await Task.Delay(50);
        }
    }

    /// <summary>A worker that keeps its order line in a file, says one row, then waits for the stop line and ends as stopped.</summary>
    internal static RunnerCommand Worker(string orderFile, string row) => new("bash",
    [
        "-c",
        $"read -r order; printf '%s\\n' \"$order\" > '{orderFile}'; printf '%s\\n' '{row}'; " +
        "while read -r line; do if [ \"$line\" = stop ]; then exit 130; fi; done; exit 1",
    ]);

    [Fact]
    public async Task A_queued_run_is_handed_to_a_worker_its_rows_come_back_and_a_stop_ends_it()
    {
        var orderFile = Path.Combine(_root, "order.json");
        var row = ConversationRowLine.ToLine(new ChatMessage("assistant", JsonSerializer.SerializeToElement("Opening the login page.")));
        using var queue = new RunQueue(new ProcessRunDispatch(Worker(orderFile, row)), new FixedProjectScope(_root));
        var target = Path.Combine(_root, "tests", "login.md");

        var run = queue.Run(target, Device(), label: "smoke");
        // Waits for all three: the row arrived, the order file was written and the run is Running.
        await Until(() => run.GetMessages().Count > 0 && File.Exists(orderFile) && run.Status == RunStatus.Running);

        Assert.Equal("Opening the login page.", run.GetMessages()[0].AsText());
        // The worker's first stdin line is the order, written as one line.
        var order = RunOrder.FromLine(File.ReadAllLines(orderFile)[0]);
        Assert.Equal((target, "pc", run.AgentWorkspace, "smoke"), (order.Target, order.DeviceId, order.Output, order.Label));
        Assert.Equal(Path.Combine(_root, "agent_workspace"), Path.GetDirectoryName(run.AgentWorkspace)); // its own run folder

        // The worker exits with 130 on reading the stop line; the run must end Canceled.
        queue.Cancel(run.RunId);
        await run.Completion.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(RunStatus.Canceled, run.Status);
    }

    [Fact]
    public async Task A_second_run_on_a_busy_device_waits_and_starts_when_the_first_ends()
    {
        var row = ConversationRowLine.ToLine(new ChatMessage("assistant", JsonSerializer.SerializeToElement("hi")));
        using var queue = new RunQueue(new ProcessRunDispatch(Worker(Path.Combine(_root, "o.json"), row)), new FixedProjectScope(_root));
        // Both runs target the same "pc" device, so the second cannot start while the first holds
        // it.
        var first = queue.Run(Path.Combine(_root, "a.md"), Device());
        var second = queue.Run(Path.Combine(_root, "b.md"), Device());

        Assert.Equal(RunStatus.Queued, second.Status);
        Assert.Equal("device 'PC' is busy", queue.QueuedReason(second));

        // Ending the first frees the device; the second then starts and no longer has a queued
        // reason.
        queue.Cancel(first.RunId);
        await Until(() => second.Status == RunStatus.Running);
        Assert.Null(queue.QueuedReason(second));
        queue.Cancel(second.RunId);
        // Awaited so the worker process has ended before Dispose deletes the folder.
        await second.Completion.WaitAsync(TimeSpan.FromSeconds(20));
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);
}
