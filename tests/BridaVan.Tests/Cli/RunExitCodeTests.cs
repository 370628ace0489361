using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Run.Headless;
using Xunit;

namespace BridaVan.Tests.Cli;

/// <summary>The exit codes of `bridavan run` (042), as its help lists them.</summary>
public sealed class RunExitCodeTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("bv-exit-").FullName;

    /// <summary>The code the closing line gives for tests that recorded these statuses, fed to the summary as a run feeds it.</summary>
    private int ExitFor(params string[] statuses)
    {
        // A fresh workspace per call keeps verdicts of earlier calls out of this summary.
        var workspace = Directory.CreateDirectory(Path.Combine(_root, Guid.NewGuid().ToString("N"))).FullName;
        var collector = new SummaryCollector(workspace);
        var files = statuses.Select((_, i) => Path.Combine(_root, "tests", $"t{i}.md")).ToList();
        collector.Schedule(files);
        foreach (var (file, status) in files.Zip(statuses))
        {
            // The phase itself always ends as passed; the exit code must come from the stored
            // verdict's status.
            collector.OnPhase(PhaseWire.Of(PhaseKind.Test), file);
            TestResultStore.Write(workspace, new TestVerdict(1, Path.GetFileNameWithoutExtension(file), file, status, "why", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow));
            collector.OnPhaseEnd(PhaseWire.Of(PhaseKind.Test), file, PhaseWire.Of(PhaseStatus.Pass));
        }
        return HeadlessRunConsole.ReportStats(collector, new CliConsole(new StringWriter(), new StringWriter(), false, false, Verbosity.Normal));
    }

    [Fact]
    public void Warnings_give_0_a_test_not_conclusive_5_and_a_failed_test_1()
    {
        // WARNING still gives 0, BROKEN alone gives 5, and a FAILED test outranks BROKEN with 1.
        Assert.Equal(0, ExitFor("PASSED", "WARNING"));
        Assert.Equal(5, ExitFor("PASSED", "BROKEN"));
        Assert.Equal(1, ExitFor("BROKEN", "FAILED"));
    }

    [Fact]
    public async Task A_device_that_cannot_be_reached_stops_the_run_with_3()
    {
        Directory.CreateDirectory(Path.Combine(_root, "tests"));
        File.WriteAllText(Path.Combine(_root, "tests", "smoke.md"), "Look at the screen.");
        // Both the device and the model endpoint point at loopback port 9, where nothing is
        // expected to answer.
        File.WriteAllText(Path.Combine(_root, "devices.json"),
            """{"schemaVersion":3,"profiles":[{"type":"agent-os","id":"pc","name":"PC","client":{"kind":"agent-os","host":"127.0.0.1","port":9}}]}""");

        // readConfiguration: false keeps the machine's own settings out of the run.
        var exit = await BridaVan.Cli.Program.MainCoreAsync(["run", "--project", _root, "--ci", "--model-provider", "openai-compatible",
            "--model-endpoint", "http://127.0.0.1:9/v1/chat/completions", "--model-id", "stub"], null, readConfiguration: false);

        Assert.Equal(3, exit);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);
}
