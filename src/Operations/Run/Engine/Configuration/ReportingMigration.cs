using System.Text.Json.Nodes;
using BridaVan.Configuration;

namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>Lifts <c>utils/reporting.json</c> into <see cref="ReportingConfig"/>.</summary>
public sealed class ReportingMigration : IConfigMigration<ProjectFolder>
{
    public const string RelativePath = "utils/reporting.json";

    private const string CreateReportName = "createReport";
    private const string ModelIdName = "modelId";
    private const string SameAsRunsName = "byomSameAsRuns";

    // Label crossing a file boundary, so not shared with reporting.json's own default key.
    private const string SameAsRuns = "same-as-runs";

    public Type Part => typeof(ReportingConfig);

    public Task<IBridaVanConfig?> ReadAsync(ProjectFolder source, CancellationToken cancellationToken)
    {
        IBridaVanConfig? read = null;
        // With no old file, read stays null and there is nothing to migrate.
        if (OldFiles.Read(PathOf(source)) is { } file)
        {
            var policy = ReportPolicies.Parse(OldFiles.Text(file[CreateReportName]));
            var model = OldFiles.HostedSelection(file[ModelIdName], SameAsRuns);
            // Builds a config only when at least one old setting is present. The absent one takes
            // its default.
            if (policy is not null || model is not null)
            {
                read = new ReportingConfig
                {
                    CreateReport = policy ?? default,
                    Model = model ?? new ModelSelection(),
                };
            }
        }

        return Task.FromResult(read);
    }

    public Task ForgetAsync(ProjectFolder source, CancellationToken cancellationToken)
    {
        // Also removes byomSameAsRuns, which ReadAsync never reads, so that key is not carried
        // over.
        OldFiles.Forget(PathOf(source), [CreateReportName, ModelIdName, SameAsRunsName]);
        return Task.CompletedTask;
    }

    private static string PathOf(ProjectFolder source) => Path.Combine(source.Root, RelativePath);
}
