namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>The PDF report's per-run state.</summary>
public enum ExecutionReportState
{
    /// <summary>
    /// The state of a run's report before any report has been queued for it.
    /// </summary>
    None,
    Queued,
    Writing,
    Ready,
    Failed
}

public interface IExecutionReportQueue
{
    /// <summary>
    /// Takes the finished run's conversation rows and the model id so the report can be written
    /// later, off the run's own path.
    /// </summary>
    void Enqueue(string projectRoot, string runFolder, string testName, IReadOnlyList<ChatMessage> rows, string modelId);
}
