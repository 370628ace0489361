using System.Text;
using BridaVan.Messages;
using BridaVan.Models;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// Writes one test's execution report: the model is handed the test, its recorded verdict, the project's report format
/// and the test's conversation (transcript and kept screenshots), and its answer becomes <c>{test}_report.md</c> in the
/// test's folder, beside the screenshots it may cite. A sidecar records the state, the model, the tokens and the cost.
/// </summary>
/// <param name="price">The cost of a model's usage, or null when the model has no known rate.</param>
public sealed class ExecutionReportWriter(Func<string, Usage, CancellationToken, Task<decimal?>> price)
{
    private const int MaxOutputTokens = 4096;

    private const string SystemPrompt =
        "You write the execution report of one automated UI test from its run. Use only what the transcript and " +
        "screenshots show; do not invent steps or results. The verdict the agent recorded is final: explain it, do not " +
        "change it. Answer with the report in Markdown, following the given format. A screenshot is cited as " +
        "![caption](file name) with the file name given for it.";

    public async Task<ExecutionReportSidecar?> WriteAsync(ExecutionReportJob job, IVlmProvider vlm, CancellationToken cancellationToken = default)
    {
        var evidence = ReportEvidence.Of(job.Slice);
        var folder = Path.Combine(job.Workspace, job.Test);
        Directory.CreateDirectory(folder);

        var prompt = new StringBuilder()
            .Append("# Test\n").Append(job.Test).Append(" (").Append(job.Result.File).Append(")\n\n")
            .Append("# Recorded verdict\n").Append(job.Result.Status).Append(": ").Append(job.Result.Reason).Append("\n\n")
            .Append("# Report format\n").Append(job.Format).Append("\n\n")
            .Append("# Goal\n").Append(job.Slice.Goal).Append("\n\n")
            .Append("# Transcript\n").Append(evidence.Text).Append('\n');
        List<ContentBlock> content = [new TextBlock { Text = prompt.ToString() }];
        foreach (var shot in evidence.Screenshots)
        {
            // Each screenshot is saved under the name the report cites, then shown to the model after its name.
            await File.WriteAllBytesAsync(Path.Combine(folder, shot.FileName), Convert.FromBase64String(shot.Base64), cancellationToken)
                .ConfigureAwait(false);
            content.Add(new TextBlock { Text = "Screenshot " + shot.FileName + ":" });
            content.Add(new ImageBlock { Source = new Base64ImageSource { Data = shot.Base64, MediaType = shot.MediaType } });
        }

        var answer = await vlm.CreateMessageAsync(new CreateMessageRequest
        {
            Messages = [Message.User(content)],
            System = new SystemPrompt { Prompt = SystemPrompt },
            MaxTokens = MaxOutputTokens,
        }, cancellationToken).ConfigureAwait(false);

        var report = string.Join("\n", answer.Content.OfType<TextBlock>().Select(block => block.Text)).Trim();
        await File.WriteAllTextAsync(ExecutionReportSidecar.ReportPathFor(job.Workspace, job.Test), report + "\n", cancellationToken)
            .ConfigureAwait(false);

        var usage = answer.Usage ?? Usage.Zero;
        var sidecar = new ExecutionReportSidecar(ExecutionReportSidecar.CurrentSchemaVersion, ExecutionReportState.Ready,
            DateTimeOffset.UtcNow, vlm.ModelId, usage.InputTokens, usage.OutputTokens, usage.CacheReadInputTokens,
            usage.CacheCreationInputTokens, await price(vlm.ModelId, usage, cancellationToken).ConfigureAwait(false));
        sidecar.Write(job.Workspace, job.Test);
        return sidecar;
    }
}
