using System.ComponentModel;
using BridaVan.Operations.Run.Engine.Dreaming;
using BridaVan.Operations.Run.Services.Dreaming;
using BridaVan.TestCenter.Domain;
using ModelContextProtocol.Server;

namespace BridaVan.McpServer.Tools;

[McpServerToolType]
public sealed class DreamingTools(ProjectDreaming dreaming)
{
    [McpServerTool(Name = "get_dreaming_status", ReadOnly = true)]
    [Description(
        "Whether Dreaming is on for a project, whether enough finished runs are there for a pass, what a running "
        + "pass does, and how many proposals wait.")]
    public async Task<DreamingStatus> GetDreamingStatusAsync(
        [Description("The project's folder path.")] string project) =>
        Status(await dreaming.ForAsync(ProjectFolders.Existing(project)));

    [McpServerTool(Name = "start_dreaming_pass", Destructive = true)]
    [Description(
        "Starts a Dreaming pass over the project's finished runs and returns at once; poll "
        + "get_dreaming_status. The pass runs while this server runs; the proposals it wrote stay. Nothing starts "
        + "while Dreaming is off, while too few runs are there, or while a pass of the project runs elsewhere.")]
    public async Task<DreamingStatus> StartDreamingPassAsync(
        [Description("The project's folder path.")] string project)
    {
        DreamingService service = await dreaming.ForAsync(ProjectFolders.Existing(project));
        // The pass is not awaited and gets no request token, so it outlives this call and the tool
        // returns at once. The status read next may not show it yet, so clients poll
        // get_dreaming_status.
        _ = service.AnalyzeAsync(CancellationToken.None);
        return Status(service);
    }

    [McpServerTool(Name = "list_dreaming_proposals", ReadOnly = true)]
    [Description(
        "Lists Dreaming's proposals (edits of a test, rules or ui file) and advisories (findings for the user) that "
        + "wait for a decision.")]
    public async Task<IReadOnlyList<DreamingItem>> ListDreamingProposalsAsync(
        [Description("The project's folder path.")] string project)
    {
        (IReadOnlyList<DreamProposal> proposals, IReadOnlyList<DreamAdvisory> advisories) =
            await (await dreaming.ForAsync(ProjectFolders.Existing(project))).SnapshotAsync();
        // Proposals come first, then advisories, in one flat list that the kind field tells apart.
        var items = new List<DreamingItem>();

        items.AddRange(proposals.Select(p => new DreamingItem(
            p.Id, ProposalKind, p.TargetFile, p.Before, p.After, p.Rationale, p.SourceTest)));

        // An advisory has no target file and no before text. Its detail fills the after slot and
        // its summary fills the rationale slot.
        items.AddRange(advisories.Select(a => new DreamingItem(
            a.Id, AdvisoryKind, null, null, a.Detail, a.Summary, a.SourceTest)));

        return items;
    }

    [McpServerTool(Name = "decide_dreaming_proposal", Destructive = true)]
    [Description(
        "Accepts a proposal, which writes its edit into the project, or rejects it, so Dreaming does not offer it "
        + "again. For an advisory, accept acknowledges it and reject dismisses it. An accept onto a file with "
        + "unsaved changes in BridaVan Desktop is refused.")]
    public async Task<DreamingStatus> DecideDreamingProposalAsync(
        [Description("The project's folder path.")] string project,
        [Description("The proposal's or advisory's id, from list_dreaming_proposals.")] string id,
        [Description("True to accept, false to reject.")] bool accept)
    {
        DreamingService service = await dreaming.ForAsync(ProjectFolders.Existing(project));

        // False means the id matches no pending proposal or advisory. This is reported as an
        // invalid request rather than returned as a status.
        if (!await service.DecideAsync(id, accept))
        {
            throw ProjectOperationException.Refused(
                ProjectRefusal.InvalidRequest,
                $"Dreaming has no pending proposal or advisory '{id}'. List them to see their ids.");
        }

        return Status(service);
    }

    /// <summary>
    /// Pending counts proposals and advisories together: 3 proposals and 2 advisories give 5.
    /// Progress is null when no pass reports one, and then the phase text is null too.
    /// </summary>
    private static DreamingStatus Status(DreamingService service) => new(
        service.Enabled,
        service.State.ToString(),
        service.RunsToAnalyze,
        service.Readiness.IsReady,
        service.Progress is { } progress ? $"{progress.Phase}: {progress.Detail}" : null,
        service.Pending.Count + service.PendingAdvisories.Count,
        service.LastNotice,
        service.LastError);

    private const string ProposalKind = "proposal";
    private const string AdvisoryKind = "advisory";
}
