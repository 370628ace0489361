using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// On by default. Queues a model-written report for each finished test
/// that the chosen policy selects.
/// </summary>
[Reporter("execution-reports", Kind = ReporterKind.Default, Name = "Execution Reports",
    Blurb = "What happened in each test, written by a model.")]
public sealed class ExecutionReportsReporter : IRunReporter
{
    /// <summary>Matches the <c>[Reporter]</c> name.</summary>
    public const string Id = "execution-reports";

    /// <summary>What to report: <c>Failures</c> (default) or <c>All</c>.</summary>
    public const string PolicyKey = "policy";

    /// <summary>The reporter setting for a policy.</summary>
    public static ReporterSetting SettingFor(ReportPolicy policy) =>
        new(policy != ReportPolicy.Never,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [PolicyKey] = ReportPolicies.NameOf(policy),
            });

    /// <summary>
    /// The chosen policy, or <c>Off</c> when this reporter is disabled.
    /// </summary>
    public static ReportPolicy PolicyOf(ReportSpec spec)
    {
        // A disabled reporter always means Off, whatever policy its config holds.
        if (!spec.IsEnabled(Id))
        {
            return ReportPolicy.Never;
        }

        return PolicyOf(spec.ConfigOf(Id));
    }

    /// <summary>
    /// A missing or unparsable policy value falls back to Failures, the documented default.
    /// </summary>
    static ReportPolicy PolicyOf(IReadOnlyDictionary<string, string> config) =>
        config.TryGetValue(PolicyKey, out string? text) && ReportPolicies.Parse(text) is { } policy
            ? policy
            : ReportPolicy.Failures;

    /// <inheritdoc />
    /// <remarks>
    /// Queues a report for the test when its verdict is one the policy
    /// wants reported.
    /// </remarks>
    public void OnTestEnded(ReportContext context, string testFile)
    {
        // With no queue on the context, nothing is reported, even if the policy would select this
        // test.
        if (context.ExecutionReports is not { } queue)
        {
            return;
        }

        // The name is sanitized the same way as the result folder, so the verdict lookup finds the
        // right file.
        string testName = TestTree.SanitizeFilename(Path.GetFileNameWithoutExtension(testFile));
        TestVerdict? verdict = TestResultStore.TryRead(context.RunFolder, testName);
        // No verdict on disk means the test wrote no result, so there is nothing to report on.
        if (verdict is null || !ReportPolicies.WantsReportFor(PolicyOf(context.Config), verdict.Status))
        {
            return;
        }

        queue.Enqueue(context.ProjectRoot, context.RunFolder, testName,
            context.Rows(), context.Record().Provenance?.ModelId);
    }
}
