using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// One test's report to write, with its conversation slice already taken
/// out of the log.
/// </summary>
/// <param name="ProjectRoot">The project the run was for.</param>
/// <param name="Workspace">Where that test's result lives.</param>
/// <param name="Result">The verdict it wrote.</param>
/// <param name="Slice">That test's conversation, captured.</param>
/// <param name="Format">The report format, fixed when this was queued.</param>
/// <param name="ExecutionModelId">
/// The model that executed the run, or null where it was not recorded.
/// </param>
public sealed record ExecutionReportJob(
    string ProjectRoot,
    string Workspace,
    TestVerdict Result,
    ConversationSlice Slice,
    string Format,
    string? ExecutionModelId = null)
{
    /// <summary>The test this job reports on.</summary>
    public string Test => Result.Test;

    /// <summary>True when both the test's result and the conversation log
    /// are on disk.</summary>
    public static bool CanCreate(string workspace, string testName) =>
        File.Exists(TestResultStore.PathFor(workspace, testName)) &&
        File.Exists(Path.Combine(workspace, "conversation.json"));

    /// <summary>Build one test's job from the given conversation rows.</summary>
    public static ExecutionReportJob? TryCreate(
        string projectRoot, string workspace, string testName,
        IEnumerable<ChatMessage> rows, string? executionModelId = null) =>
        TryCreateMany(projectRoot, workspace, [testName], rows, executionModelId).FirstOrDefault();

    /// <summary>One pass over the rows for all the tests.</summary>
    public static IReadOnlyList<ExecutionReportJob> TryCreateMany(
        string projectRoot, string workspace, IEnumerable<string> testNames,
        IEnumerable<ChatMessage> rows, string? executionModelId = null)
    {
        // Tests without a readable verdict are dropped here, so the result may hold fewer jobs
        // than names given.
        List<TestVerdict> verdicts = VerdictsOf(workspace, testNames);
        if (verdicts.Count == 0)
        {
            // Returning early skips reading the conversation rows when no test has a verdict.
            return [];
        }

        // Slicing all tests in one call walks the rows once; rows may be a forward-only sequence.
        IReadOnlyDictionary<string, ConversationSlice> slices = ConversationSlice.ForTests(
            rows, verdicts.Select(v => v.File));
        return Jobs(projectRoot, workspace, verdicts, slices, executionModelId);
    }

    /// <summary>
    /// Same as <see cref="TryCreateMany"/>, for rows read asynchronously.
    /// </summary>
    public static async Task<IReadOnlyList<ExecutionReportJob>> TryCreateManyAsync(
        string projectRoot, string workspace, IEnumerable<string> testNames,
        IAsyncEnumerable<ChatMessage> rows, string? executionModelId = null,
        CancellationToken cancellationToken = default)
    {
        // Same filtering as the synchronous path, so both give the same jobs for the same input.
        List<TestVerdict> verdicts = VerdictsOf(workspace, testNames);
        if (verdicts.Count == 0)
        {
            return [];
        }

        IReadOnlyDictionary<string, ConversationSlice> slices =
            await ConversationSlice.ForTestsAsync(
                rows, verdicts.Select(v => v.File), cancellationToken).ConfigureAwait(false);
        return Jobs(projectRoot, workspace, verdicts, slices, executionModelId);
    }

    static List<TestVerdict> VerdictsOf(string workspace, IEnumerable<string> testNames) =>
        testNames.Select(name => TestResultStore.TryRead(workspace, name))
            .OfType<TestVerdict>().ToList();

    static List<ExecutionReportJob> Jobs(
        string projectRoot, string workspace, List<TestVerdict> verdicts,
        IReadOnlyDictionary<string, ConversationSlice> slices,
        string? executionModelId)
    {
        // The format is read once and shared by every job in this batch, fixing it at queue time.
        string format = ReportingFiles.ReadFormat(projectRoot);
        // Slices are keyed by full path, so the verdict's file is normalized the same way before
        // lookup; a test with no slice in the log gets no job.
        return verdicts.Where(v => slices.ContainsKey(Path.GetFullPath(v.File)))
            .Select(v => new ExecutionReportJob(
                projectRoot, workspace, v, slices[Path.GetFullPath(v.File)], format,
                executionModelId))
            .ToList();
    }
}
