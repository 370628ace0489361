using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine.Dreaming;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.TestCenter.Components;
using BridaVan.TestCenter.Domain;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Dreaming;

/// <summary>The full-screen review for a Dreaming analysis.</summary>
/// <remarks>
/// It reuses the <see cref="FullPageEditor"/> chrome — back to Dreaming and Finish up top — so Dreaming is one
/// surface no matter which phase it is in. Proposals are grouped by the folder of the file they change, and every
/// decision lives in the parent's <see cref="Decisions"/>, so reopening the dialog finds the choices where they were left.
/// </remarks>
public class DreamReviewDialog : ComponentBase
{
    /// <summary>Group loops by item id so each decision's handler is stable across renders.</summary>
    private readonly LoopHandlers _loop = new();

    /// <summary>Whether the review is shown.</summary>
    [Parameter]
    public bool Open { get; set; }

    /// <summary>The analysis being reviewed.</summary>
    /// <remarks>Supplies the approximate cost of running it.</remarks>
    [Parameter]
    public DreamSessionSummary? Session { get; set; }

    /// <summary>The proposals to review.</summary>
    [Parameter]
    [EditorRequired]
    public IReadOnlyList<DreamProposal> Proposals { get; set; } = [];

    /// <summary>
    /// The failures the agent judged to be problems with the tooling or the environment rather than the test.
    /// </summary>
    /// <remarks>
    /// Shown as an acknowledgeable list, not a closed one, because the agent's first reading is often wrong: what
    /// looks like a tooling problem can turn out to be the test. Nothing here edits a file.
    /// </remarks>
    [Parameter]
    public IReadOnlyList<DreamAdvisory> Advisories { get; set; } = [];

    /// <summary>Raised when an advisory is acknowledged, with its id.</summary>
    [Parameter]
    public EventCallback<string> OnAcknowledgeAdvisory { get; set; }

    /// <summary>The project being reviewed, so file paths show relative to it rather than in full.</summary>
    [Parameter]
    public string? ProjectRoot { get; set; }

    /// <summary>The test-root folder, used to put test files first.</summary>
    [Parameter]
    public string TestsPath { get; set; } = "tests";

    /// <summary>The verdicts so far, keyed by proposal id. <see langword="true"/> accepts, <see langword="false"/> rejects.</summary>
    /// <remarks>
    /// A proposal absent from the dictionary is pending, which is how an untouched review looks and how
    /// <see cref="OnReset"/> restores one.
    /// </remarks>
    [Parameter]
    public IReadOnlyDictionary<string, bool> Decisions { get; set; } = new Dictionary<string, bool>();

    /// <summary>Raised when a proposal is accepted, with its id.</summary>
    [Parameter]
    public EventCallback<string> OnAccept { get; set; }

    /// <summary>Raised when a proposal is rejected, with its id.</summary>
    [Parameter]
    public EventCallback<string> OnReject { get; set; }

    /// <summary>Raised when everything is accepted.</summary>
    [Parameter]
    public EventCallback OnAcceptAll { get; set; }

    /// <summary>Raised when everything is rejected.</summary>
    [Parameter]
    public EventCallback OnRejectAll { get; set; }

    /// <summary>Raised when the verdicts should go back to pending across the board.</summary>
    [Parameter]
    public EventCallback OnReset { get; set; }

    /// <summary>Raised when the review is finished and the accepted changes should be applied.</summary>
    [Parameter]
    public EventCallback OnFinish { get; set; }

    /// <summary>Raised when the review should close without applying anything.</summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>Renders the review, or nothing when it is closed or has nothing to show.</summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // An open dialog still renders nothing when there are neither proposals nor advisories.
        // FullPageEditor is never shown with an empty body, and HeaderTitle's plain "Review"
        // fallback is never reached from here.
        if (!Open || (Proposals.Count == 0 && Advisories.Count == 0))
        {
            return;
        }

        // Sequence numbers are fixed literals so that Blazor's diff can match frames between
        // renders. Each must stay a constant unique to its place in the code and must never be
        // computed.
        builder.OpenComponent<FullPageEditor>(0);
        builder.AddComponentParameter(1, "Parent", "Dreaming");
        builder.AddComponentParameter(2, "Title", HeaderTitle);
        // With no cost, the description is null rather than a bare "Analysis cost".
        builder.AddComponentParameter(3, "Description", AnalysisCost is { } cost ? "Analysis cost " + cost : null);
        // FullPageEditor receives the list FinishAsync returns. An empty list is how this dialog
        // reports that nothing went wrong.
        builder.AddComponentParameter(4, "OnSave", new Func<Task<IReadOnlyList<EditorError>>>(FinishAsync));
        // Close only raises OnClose. Verdicts live in the parent's Decisions, so they survive
        // closing and reopening, which is what KeptNote promises.
        builder.AddComponentParameter(5, "OnCancel", EventCallback.Factory.Create(this, OnClose));
        builder.AddComponentParameter(6, "SaveText", "Finish");
        builder.AddComponentParameter(7, "SavingText", "Applying…");
        builder.AddComponentParameter(8, "CancelText", "Close");
        builder.AddComponentParameter(9, "FooterNote", KeptNote);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)BuildContent);
        builder.CloseComponent();
    }

    /// <summary>The body of the review: advisories first, then the proposals folder by folder.</summary>
    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "w-full max-w-3xl space-y-4");

        // Advisories come before proposals so that possible tooling problems are read before any
        // test edits are accepted.
        if (Advisories.Count > 0)
        {
            BuildAdvisories(builder);
        }

        if (Advisories.Count > 0 && Proposals.Count > 0)
        {
            // The separator appears only when both sections are present, so neither section has a
            // stray rule above or below it.
            builder.AddMarkupContent(64, "<div role=\"separator\" class=\"border-t\"></div>");
        }

        if (Proposals.Count > 0)
        {
            // The toolbar and its tally are left out when only advisories exist. The grouping loop
            // below then yields no groups.
            BuildProposalToolbar(builder);
        }

        // GroupBy gathers every proposal of a folder into one group. Groups appear in the order
        // their first proposal appears in ProposalsInTreeOrder, and each group keeps that order
        // inside it, so the tree order carries into the folder list.
        foreach (var group in ProposalsInTreeOrder().GroupBy(p => FolderOf(p.TargetFile)))
        {
            BuildProposalGroup(builder, group);
        }

        builder.CloseElement();
    }

    /// <summary>The advisories section, with the note on who to ask for help.</summary>
    private void BuildAdvisories(RenderTreeBuilder builder)
    {
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "space-y-2");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "flex items-center gap-2 text-sm font-medium");
        builder.OpenComponent<LucideIcon>(17);
        builder.AddComponentParameter(18, "Name", "circle-alert");
        builder.AddComponentParameter(19, "Size", 14);
        builder.AddComponentParameter(20, "Class", StatusTones.TextClass(StatusTone.Critical));
        builder.CloseComponent();
        builder.AddContent(21, "Possible tooling problems — not a test change");
        builder.CloseElement();

        builder.OpenComponent<BbAlert>(23);
        builder.AddComponentParameter(24, "Variant", AlertVariant.Default);
        builder.AddAttribute(25, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenComponent<BbAlertDescription>(26);
            alert.AddAttribute(27, "ChildContent", (RenderFragment)(description =>
            {
                description.AddContent(28, SupportLead);
                description.AddContent(29, " Please reach out to an BridaVan solution engineer at ");
                description.OpenComponent<TextLink>(30);
                description.AddComponentParameter(31, "Href", "mailto:support@vendor.example");
                description.AddAttribute(32, "ChildContent", (RenderFragment)(link => link.AddContent(33, "support@vendor.example")));
                description.CloseComponent();
                description.AddContent(34, ".");
            }));
            alert.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<ItemList>(36);
        builder.AddComponentParameter(37, "AriaLabel", "Possible tooling problems");
        builder.AddAttribute(38, "ChildContent", (RenderFragment)(list =>
        {
            foreach (var advisory in Advisories)
            {
                BuildAdvisoryRow(list, advisory);
            }
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>One advisory, with its category and the button that acknowledges it.</summary>
    private void BuildAdvisoryRow(RenderTreeBuilder builder, DreamAdvisory advisory)
    {
        builder.OpenComponent<ItemRow>(39);
        builder.AddComponentParameter(40, "Title", advisory.Summary);
        builder.AddComponentParameter(41, "Icon", "wrench");
        // The subtitle names the tests the advisory came from, the source test first.
        builder.AddComponentParameter(42, "Subtitle", TestsLabel(advisory.SourceTest, advisory.AlsoFromTests));
        // Acknowledgement is read from the same Decisions dictionary as the proposal verdicts,
        // with true meaning acknowledged. Advisory ids and proposal ids therefore share one key
        // space.
        builder.AddComponentParameter(43, "Selected", IsAcknowledged(advisory.Id));
        builder.AddAttribute(44, "Status", (RenderFragment)(status =>
        {
            status.OpenComponent<StatusMarker>(45);
            status.AddComponentParameter(46, "Tone", CategoryTone(advisory.Category));
            status.AddComponentParameter(47, "Label", CategoryLabel(advisory.Category));
            status.CloseComponent();
        }));
        builder.AddAttribute(48, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<BbButton>(49);
            // A filled button marks an acknowledged advisory. Clicking it again still raises
            // OnAcknowledgeAdvisory.
            actions.AddComponentParameter(50, "Variant", IsAcknowledged(advisory.Id) ? ButtonVariant.Default : ButtonVariant.Outline);
            actions.AddComponentParameter(51, "Size", ButtonSize.Small);
            // The handler comes from the same LoopHandlers instance used for proposal ids.
            actions.AddComponentParameter(52, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(advisory.Id, AcknowledgeAsync)));
            actions.AddAttribute(53, "ChildContent", (RenderFragment)(label =>
            {
                label.OpenComponent<LucideIcon>(54);
                label.AddComponentParameter(55, "Name", "check");
                label.AddComponentParameter(56, "Size", 13);
                label.AddComponentParameter(57, "Class", "mr-1.5");
                label.CloseComponent();
                label.AddContent(59, IsAcknowledged(advisory.Id) ? "Acknowledged" : "Acknowledge");
            }));
            actions.CloseComponent();
        }));
        builder.AddAttribute(60, "ChildContent", (RenderFragment)(detail =>
        {
            // The detail block is left out when the advisory has no detail text, so no empty line
            // is rendered.
            if (!string.IsNullOrEmpty(advisory.Detail))
            {
                detail.OpenElement(61, "div");
                detail.AddAttribute(62, "class", "text-muted-foreground");
                detail.AddContent(63, advisory.Detail);
                detail.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>The heading over the proposals, with the tally and the buttons that decide them all at once.</summary>
    private void BuildProposalToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "flex flex-wrap items-center gap-3 border-b pb-2");
        builder.AddMarkupContent(67, "<span class=\"text-sm font-medium\">Proposed changes</span>");

        builder.OpenElement(68, "span");
        builder.AddAttribute(69, "class", "text-xs text-muted-foreground tabular-nums");
        builder.AddContent(70, Summary());
        builder.CloseElement();

        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "ml-auto flex items-center gap-2");

        builder.OpenComponent<BbButton>(74);
        builder.AddComponentParameter(75, "Variant", ButtonVariant.Ghost);
        builder.AddComponentParameter(76, "Size", ButtonSize.Small);
        builder.AddComponentParameter(77, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnReset));
        // Only proposal ids are checked, so acknowledged advisories alone leave Reset disabled.
        builder.AddComponentParameter(78, "Disabled", !AnyProposalDecided);
        builder.AddComponentParameter(79, "title", "Clear every proposal's mark — nothing is applied");
        builder.AddAttribute(80, "ChildContent", (RenderFragment)(label =>
        {
            label.OpenComponent<LucideIcon>(81);
            label.AddComponentParameter(82, "Name", "rotate-ccw");
            label.AddComponentParameter(83, "Size", 13);
            label.AddComponentParameter(84, "Class", "mr-1.5");
            label.CloseComponent();
            label.AddContent(85, "Reset");
        }));
        builder.CloseComponent();

        builder.OpenComponent<BbButton>(87);
        builder.AddComponentParameter(88, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(89, "Size", ButtonSize.Small);
        builder.AddComponentParameter(90, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRejectAll));
        builder.AddAttribute(91, "ChildContent", (RenderFragment)(label =>
        {
            label.OpenComponent<LucideIcon>(92);
            label.AddComponentParameter(93, "Name", "x");
            label.AddComponentParameter(94, "Size", 13);
            label.AddComponentParameter(95, "Class", "mr-1.5");
            label.CloseComponent();
            label.AddContent(96, "Reject all");
        }));
        builder.CloseComponent();

        builder.OpenComponent<BbButton>(98);
        builder.AddComponentParameter(99, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(100, "Size", ButtonSize.Small);
        builder.AddComponentParameter(101, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAcceptAll));
        builder.AddAttribute(102, "ChildContent", (RenderFragment)(label =>
        {
            label.OpenComponent<LucideIcon>(103);
            label.AddComponentParameter(104, "Name", "check-check");
            label.AddComponentParameter(105, "Size", 13);
            label.AddComponentParameter(106, "Class", "mr-1.5");
            label.CloseComponent();
            label.AddContent(107, "Accept all");
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>The proposals in one folder, under the folder's name.</summary>
    private void BuildProposalGroup(RenderTreeBuilder builder, IGrouping<string, DreamProposal> group)
    {
        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "space-y-2");

        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "flex items-center gap-1.5 text-xs font-medium text-muted-foreground");
        builder.OpenComponent<LucideIcon>(112);
        builder.AddComponentParameter(113, "Name", "folder");
        builder.AddComponentParameter(114, "Size", 13);
        builder.CloseComponent();
        builder.OpenElement(116, "span");
        builder.AddAttribute(117, "class", "font-mono");
        builder.AddContent(118, group.Key);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<ItemList>(120);
        builder.AddComponentParameter(121, "AriaLabel", "Proposed changes in " + group.Key);
        builder.AddAttribute(122, "ChildContent", (RenderFragment)(list =>
        {
            foreach (var proposal in group)
            {
                BuildProposalRow(list, proposal);
            }
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>One proposal, with its diff, its reasoning and the buttons that decide it.</summary>
    private void BuildProposalRow(RenderTreeBuilder builder, DreamProposal proposal)
    {
        builder.OpenComponent<ItemRow>(123);
        // The row shows only the file name, because the folder is already shown in the group
        // header above.
        builder.AddComponentParameter(124, "Title", FileName(proposal.TargetFile));
        builder.AddComponentParameter(125, "Icon", "file-text");
        // A pending proposal is neither Selected nor Muted. Accepted rows are marked and rejected
        // rows are dimmed.
        builder.AddComponentParameter(126, "Selected", IsAccepted(proposal.Id));
        builder.AddComponentParameter(127, "Muted", IsRejected(proposal.Id));
        builder.AddAttribute(128, "Status", (RenderFragment)(status =>
        {
            // A revert shows only the revert marker. The early return skips the Append/Refine
            // marker.
            if (proposal.IsRevert)
            {
                status.OpenComponent<StatusMarker>(129);
                status.AddComponentParameter(130, "Tone", StatusTone.Info);
                status.AddComponentParameter(131, "Label", "Revert — earlier change didn't help");
                status.CloseComponent();
                return;
            }

            status.OpenComponent<StatusMarker>(132);
            status.AddComponentParameter(133, "Tone", StatusTone.Neutral);
            // Any kind other than Append is labelled "Refine".
            status.AddComponentParameter(134, "Label", proposal.Kind == EditKind.Append ? "Append" : "Refine");
            status.CloseComponent();
        }));
        builder.AddAttribute(135, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<BbButton>(136);
            // The Reject button turns Destructive once the proposal is rejected, so the row's
            // state is readable from the button alone.
            actions.AddComponentParameter(137, "Variant", IsRejected(proposal.Id) ? ButtonVariant.Destructive : ButtonVariant.Ghost);
            actions.AddComponentParameter(138, "Size", ButtonSize.Small);
            actions.AddComponentParameter(139, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(proposal.Id, RejectAsync)));
            actions.AddAttribute(140, "ChildContent", (RenderFragment)(label =>
            {
                if (IsRejected(proposal.Id))
                {
                    label.OpenComponent<LucideIcon>(141);
                    label.AddComponentParameter(142, "Name", "x");
                    label.AddComponentParameter(143, "Size", 13);
                    label.AddComponentParameter(144, "Class", "mr-1.5");
                    label.CloseComponent();
                }
                label.AddContent(145, IsRejected(proposal.Id) ? "Rejected" : "Reject");
            }));
            actions.CloseComponent();

            actions.OpenComponent<BbButton>(147);
            actions.AddComponentParameter(148, "Variant", IsAccepted(proposal.Id) ? ButtonVariant.Default : ButtonVariant.Outline);
            actions.AddComponentParameter(149, "Size", ButtonSize.Small);
            actions.AddComponentParameter(150, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(proposal.Id, AcceptAsync)));
            actions.AddAttribute(151, "ChildContent", (RenderFragment)(label =>
            {
                label.OpenComponent<LucideIcon>(152);
                label.AddComponentParameter(153, "Name", "check");
                label.AddComponentParameter(154, "Size", 13);
                label.AddComponentParameter(155, "Class", "mr-1.5");
                label.CloseComponent();
                label.AddContent(157, IsAccepted(proposal.Id) ? "Accepted" : "Accept");
            }));
            actions.CloseComponent();
        }));
        builder.AddAttribute(158, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(159, "div");
            body.AddAttribute(160, "class", "space-y-2");

            // The "- " line appears only for a Refine whose Before is non-empty. An Append, or a
            // Refine with an empty Before, shows just the "+ " line.
            if (proposal.Kind == EditKind.Refine && proposal.Before is { Length: > 0 } before)
            {
                body.OpenElement(161, "pre");
                body.AddAttribute(162, "class", "text-xs rounded px-2 py-1 whitespace-pre-wrap " + StatusTones.BadgeClass(StatusTone.Error));
                body.AddContent(163, "- ");
                body.AddContent(164, before);
                body.CloseElement();
            }

            body.OpenElement(165, "pre");
            body.AddAttribute(166, "class", "text-xs rounded px-2 py-1 whitespace-pre-wrap " + StatusTones.BadgeClass(StatusTone.Success));
            body.AddContent(167, "+ ");
            body.AddContent(168, proposal.After);
            body.CloseElement();

            body.OpenElement(170, "div");
            body.AddAttribute(171, "class", "text-xs text-muted-foreground space-y-0.5");
            body.OpenElement(172, "div");
            body.AddContent(173, proposal.Rationale);
            body.CloseElement();
            body.OpenElement(175, "div");
            body.AddContent(176, Evidence(proposal));
            body.CloseElement();
            body.CloseElement();

            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>The approximate cost of the analysis, or <see langword="null"/> when the model charged nothing.</summary>
    private string? AnalysisCost => CostFormat.Approx(Session?.Cost);

    /// <summary>What the dialog says it is, named for what it found.</summary>
    private string HeaderTitle
    {
        get
        {
            var parts = new List<string>();
            if (Proposals.Count > 0) parts.Add($"{Proposals.Count} proposed {(Proposals.Count == 1 ? "change" : "changes")}");
            if (Advisories.Count > 0) parts.Add($"{Advisories.Count} possible {(Advisories.Count == 1 ? "problem" : "problems")}");
            // Each part is counted and pluralised on its own. For example, 2 proposals and 1
            // advisory give "Review 2 proposed changes and 1 possible problem".
            return parts.Count > 0 ? "Review " + string.Join(" and ", parts) : "Review";
        }
    }

    /// <summary>Whether an advisory has been acknowledged.</summary>
    private bool IsAcknowledged(string id) => Decisions.TryGetValue(id, out var done) && done;

    /// <summary>The paragraph above the advisories, which differs in number by how many there are.</summary>
    private string SupportLead => Advisories.Count == 1
        ? "This looks like it may need BridaVan's help, not a change to your test."
        : "These look like they may need BridaVan's help, not a change to your tests.";

    /// <summary>
    /// These wrappers only pass the id to the parent. The dialog holds no verdicts, and the change
    /// shows after the parent updates Decisions and re-renders.
    /// </summary>
    private Task AcknowledgeAsync(string id) => OnAcknowledgeAdvisory.InvokeAsync(id);

    private Task RejectAsync(string id) => OnReject.InvokeAsync(id);

    private Task AcceptAsync(string id) => OnAccept.InvokeAsync(id);

    /// <summary>What the finished note means, said where it is seen.</summary>
    private static RenderFragment KeptNote => builder =>
    {
        builder.AddMarkupContent(177, "<span class=\"text-xs text-muted-foreground\">\n            Your choices are kept when you close. Nothing changes until you click Finish.\n        </span>");
    };

    /// <summary>Applies the accepted changes and reports nothing wrong, so the dialog may close.</summary>
    private async Task<IReadOnlyList<EditorError>> FinishAsync()
    {
        // The parent's OnFinish is awaited before returning, so the editor shows "Applying…" until
        // the accepted changes have been applied.
        await OnFinish.InvokeAsync();
        // An empty result is returned even when there are no accepted changes. Finish is never
        // blocked by this dialog.
        return [];
    }

    /// <summary>The tests a finding comes from, the source test first.</summary>
    private static string TestsLabel(string sourceTest, IReadOnlyList<string> alsoFrom)
        => alsoFrom.Count == 0 ? sourceTest : string.Join(", ", alsoFrom.Prepend(sourceTest));

    /// <summary>The file a proposal changes, relative to the project, for the group header.</summary>
    private string RelativePath(string file)
    {
        // With no ProjectRoot the path is used as given, so the folder headers show full paths.
        var relative = ProjectRoot is null ? file : Path.GetRelativePath(ProjectRoot, file);
        // Backslashes become slashes so that FolderOf can split on '/' alone and Windows paths
        // group and sort like the others. For example, "tests\login\a.spec.ts" becomes
        // "tests/login/a.spec.ts".
        return relative.Replace('\\', '/');
    }

    /// <summary>The directory of the file a proposal changes, which is what the grouping is by.</summary>
    private string FolderOf(string file)
    {
        var path = RelativePath(file);
        var slash = path.LastIndexOf('/');
        // A file with no folder, such as "setup.ts", groups under "/". Otherwise everything before
        // the last slash is the key: "tests/login/a.spec.ts" gives "tests/login".
        return slash < 0 ? "/" : path[..slash];
    }

    /// <summary>The proposals in a tree walk: tests first, then code, each side alphabetical, matching the test tree.</summary>
    private IEnumerable<DreamProposal> ProposalsInTreeOrder() =>
        Proposals.OrderBy(p => RelativePath(p.TargetFile).StartsWith(TestsPath.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(p => RelativePath(p.TargetFile), TreeOrder.Paths);

    /// <summary>How sure the analysis was, then which failures it rests on.</summary>
    private static string Evidence(DreamProposal proposal)
    {
        var fromTests = "from " + TestsLabel(proposal.SourceTest, proposal.AlsoFromTests);
        // Without a confidence the line is just the test list, such as "from a, b". With one it
        // reads "high · from a, b".
        return proposal.Confidence is { } confidence ? $"{confidence} · {fromTests}" : fromTests;
    }

    /// <summary>The tone an advisory category is shown in, which names how the user is expected to treat it.</summary>
    /// <remarks>
    /// Tooling, SDK and environment problems carry the brightest tone; any other category keeps the quieter one.
    /// </remarks>
    private static StatusTone CategoryTone(DreamAdvisoryCategory category) => category switch
    {
        DreamAdvisoryCategory.Tool or DreamAdvisoryCategory.Sdk or DreamAdvisoryCategory.Infrastructure => StatusTone.Critical,
        _ => StatusTone.Warning
    };

    /// <summary>What an advisory category is called.</summary>
    private static string CategoryLabel(DreamAdvisoryCategory category) => category switch
    {
        DreamAdvisoryCategory.Tool => "Tool problem",
        DreamAdvisoryCategory.Sdk => "SDK problem",
        DreamAdvisoryCategory.Infrastructure => "Environment problem",
        _ => "Possible problem"
    };

    /// <summary>Whether any proposal has a verdict, which is what makes clearing worth doing.</summary>
    private bool AnyProposalDecided => Proposals.Any(p => Decisions.ContainsKey(p.Id));

    /// <summary>Whether the proposal has been accepted.</summary>
    private bool IsAccepted(string id) => Decisions.TryGetValue(id, out var done) && done;

    /// <summary>Whether the proposal has been rejected.</summary>
    private bool IsRejected(string id) => Decisions.TryGetValue(id, out var done) && !done;

    /// <summary>How the accepted and rejected proposals stand, beside the buttons that change them.</summary>
    /// <remarks>
    /// The open count is only named while some proposal is still open.
    /// </remarks>
    private string Summary()
    {
        var accepted = Proposals.Count(p => IsAccepted(p.Id));
        var rejected = Proposals.Count(p => IsRejected(p.Id));
        // Open is whatever has no entry in Decisions. For example, 5 proposals with 2 accepted and
        // 1 rejected leave 2 open and read "2 accepted · 1 rejected · 2 open". Once all 5 are
        // decided, the open count is dropped.
        var open = Proposals.Count - accepted - rejected;
        return open > 0
            ? $"{accepted} accepted · {rejected} rejected · {open} open"
            : $"{accepted} accepted · {rejected} rejected";
    }

    /// <summary>The file a proposal changes, for the row it is listed on.</summary>
    private static string FileName(string path) => Path.GetFileName(path);
}
