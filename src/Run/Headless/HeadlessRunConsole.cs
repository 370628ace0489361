using System.Text.Json;
using BridaVan.Operations.Run.Engine;

namespace BridaVan.Run.Headless;

/// <summary>
/// The console rendering of the headless run: the model it runs on, the stage lines the run
/// narrates with, its failure verdicts, the pass/fail summary, a live per-phase listener and the
/// device boot status — all speaking through <see cref="CliConsole"/>.
/// </summary>
internal static class HeadlessRunConsole
{
    /// <summary>
    /// Names the model the run uses and where it came from, with the workspace when it runs on
    /// the hub, and warns when the project's own model was passed over.
    /// </summary>
    internal static async Task AnnounceModelAsync(RunArgs options, HeadlessRunSetup setup, HeadlessRunRecord record, CliConsole console)
    {
        // A setup without a label counts as running on the hub.
        var onInference = (setup.ProviderLabel ?? "BridaVan Hub") == "BridaVan Hub";
        var model = HeadlessRunInfo.Model(setup.ProviderLabel, record.Provenance?.ModelId ?? setup.Provider?.ModelId);
        var source = await ModelSourceAsync(options, onInference).ConfigureAwait(false);
        var named = $"{model} ({source})";
        // The workspace is shown only for hub runs, and only when the configuration names one.
        console.Info(onInference && HeadlessRunInfo.Workspace(options.Configuration.Hub) is { } workspace
            ? $"Model: {named}, workspace {workspace}"
            : $"Model: {named}");
        // The warning covers a project model that a flag or the hub default displaced.
        var passedOver = await HeadlessRunInfo.OwnModelPassedOverAsync(options.Configuration, options.ProjectRoot, onInference)
            .ConfigureAwait(false);
        if (passedOver is not null)
            console.Warning(passedOver);
    }

    /// <summary>
    /// A device's boot progress as the console speaks it: one info line per relayed step,
    /// and none that repeats the last line for the same device.
    /// </summary>
    internal sealed class Booting(CliConsole console) : IProgress<BridaVan.Devices.Services.ConnectProgress>
    {
        /// <summary>
        /// Report can be called from several device connections at once; the lock guards the
        /// last-line map.
        /// </summary>
        private readonly Lock _gate = new();
        private readonly Dictionary<string, string> _last = [];

        public void Report(BridaVan.Devices.Services.ConnectProgress value)
        {
            // Only a step relay with a phase has something to say.
            if (value is not { Step: BridaVan.Devices.Services.ConnectStep.Provisioning, Phase: not null })
                return;
            var text = BridaVan.Devices.Services.DeviceDisplay.ConnectText(value);
            using (_gate.EnterScope())
            {
                // Duplicates are suppressed per device name, so two devices reporting the same
                // text both print.
                if (_last.GetValueOrDefault(value.DeviceName) == text)
                    return;
                _last[value.DeviceName] = text;
            }
            // Writing happens outside the lock so a slow console does not hold up other devices'
            // reports.
            console.Info(text);
        }
    }

    /// <summary>
    /// The console's narration of a run as it happens: a line when a stage starts and another
    /// when it finishes, the failure verdict on a failed phase, and the messages an agent step
    /// exchanges, as single-line JSON records and only under <see cref="CliConsole.IsVerbose"/>.
    /// </summary>
    internal sealed class Listener(CliConsole console, RunnerContext context) : IRunHooks, IAgentHooks, BridaVan.Surface.ISurfaceHooks
    {
        public void OnStageStart(RunStage stage, string subject) =>
            console.Info(RunToRunLogMapper.StageStartText(stage, subject));
        public void OnStageEnd(RunStage stage, string subject, TimeSpan took, bool succeeded) =>
            console.Info(RunToRunLogMapper.StageEndText(stage, subject, took, succeeded));

        public void OnPhaseStart(PhaseKind kind, string file) =>
            console.PhaseStarted(PhaseWire.Of(kind), Relative(context, file));
        public void OnPhaseEnd(PhaseKind kind, string file, PhaseStatus status, string? reason)
        {
            // A failed phase without a reason prints nothing here; the verdict line still reports
            // the failure.
            if (status == PhaseStatus.Fail && reason is not null)
                console.Error(RunLogBuffer.PhaseFailure(PhaseWire.Of(kind), reason));
        }

        public void OnPhaseVerdict(PhaseVerdict verdict) =>
            console.PhaseEnded(verdict.Kind, Relative(context, verdict.File), verdict.Status.ToLowerInvariant());
        public void OnError(string text) => console.Error(text);
        public void OnNotice(string text) => console.Warning(text);

        public void OnMessage(BridaVan.Messages.Message message)
        {
            // Serialising each message is skipped entirely unless verbose, since agent steps
            // exchange many.
            if (console.IsVerbose)
                console.AgentMessage(JsonSerializer.SerializeToElement(message, BridaVan.Messages.BridaVanJsonContext.Default.Message));
        }

        public void OnTargetLost(BridaVan.Surface.ITarget target) => console.Warning(BridaVan.Operations.Run.Engine.SurfaceRows.Lost(target.Name));

        public void OnTargetRemoved(BridaVan.Surface.ITarget target) => console.Warning(BridaVan.Operations.Run.Engine.SurfaceRows.Removed(target.Name));

        public void OnNotice(BridaVan.Surface.ITarget target, string text) => console.Warning(BridaVan.Operations.Run.Engine.SurfaceRows.Notice(target.Name, text));

        /// <summary>Project-relative when the file lives under it, so attribution stays stable across machines.</summary>
        private static string Relative(RunnerContext context, string path)
        {
            var relative = Path.GetRelativePath(context.ProjectRoot, path);
            // A path outside the project starts with ".." and is kept absolute rather than shown
            // as a climbing relative path.
            return relative.StartsWith("..", StringComparison.Ordinal) ? path : relative;
        }
    }

    /// <summary>
    /// The closing line: the <see cref="BridaVan.Operations.Run.Engine.Results.TestOutcomes.Describe"/> phrasing as the headline,
    /// with the rates as the detail. Returns 1 on a failed test, 5 on a result that is not conclusive
    /// (unclear, broken, blocked), and 0 otherwise, warnings included. Zero tests is its own kind of
    /// non-success, 4 — the selection matched nothing, which is never a pass.
    /// </summary>
    internal static int ReportStats(BridaVan.Operations.Run.Engine.SummaryCollector collector, CliConsole console)
    {
        var stats = collector.ComputeStats();
        // Zero tests is checked first so an empty selection never reaches the rate texts with a
        // zero denominator.
        if (stats.Total == 0)
        {
            console.Summary("No tests ran — the selection matched no test.", null);
            return 4;
        }

        console.Summary($"{BridaVan.Operations.Run.Engine.Results.TestOutcomes.Describe(stats)} · pass rate {BridaVan.Operations.Run.Engine.Results.TestOutcomes.PassRateText(stats)} · conclusive {BridaVan.Operations.Run.Engine.Results.TestOutcomes.ConclusiveText(stats)}",
            BridaVan.Operations.Run.Engine.Results.TestOutcomes.OfRun(stats));
        // A failure outranks a result that is not conclusive: a run with both exits 1, not 5.
        if (stats.Failed > 0) return 1;
        return stats.NotConclusive > 0 ? 5 : 0;
    }

    /// <summary>Where the model a run used came from, named by the source that made the effective value — shown in parentheses after the model.</summary>
    private static Task<string> ModelSourceAsync(RunArgs options, bool onInference)
    {
        // Flags name themselves as the source; only otherwise is the configuration asked, and it
        // may query the hub only when the run does not already infer there.
        if (options.ModelProviderChosen)
            return Task.FromResult("--model-provider");
        if (options.ModelId is not null)
            return Task.FromResult("--model-id");
        return HeadlessRunInfo.ModelSourceAsync(options.Configuration, options.ProjectRoot, ownModel: !onInference);
    }
}
