using BridaVan.Operations.Run.Engine.Dreaming;
using BridaVan.Operations.Run.Services.Dreaming;
using BridaVan.TestCenter.Domain;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Dreaming;

/// <summary>
/// Review panel that keeps no state of its own. Every accept, reject and acknowledge mark comes in
/// through Decisions and goes out through the callbacks, so the parent must re-render this
/// component with updated Decisions for a click to show.
/// </summary>
public class DreamReviewDialog : ComponentBase
{
    [Parameter]
    public bool Open { get; set; }

    [Parameter]
    [EditorRequired]
    public IReadOnlyList<DreamProposal> Proposals { get; set; } = Array.Empty<DreamProposal>();

    /// <summary>Whole-test failures the run could not trace to a test edit.</summary>
    [Parameter]
    public IReadOnlyList<DreamAdvisory> Advisories { get; set; } = Array.Empty<DreamAdvisory>();

    /// <summary>Path prefix of the tests folder; files below it are listed first.</summary>
    [Parameter]
    public string TestsPath { get; set; } = "tests";

    /// Cost roll-up of the analysis, shown in the header.
    [Parameter]
    public DreamSessionSummary? Session { get; set; }

    /// <summary>
    /// Shared by advisories and proposals, keyed by their Id. True means accepted or acknowledged,
    /// false means rejected, and a missing key means still open. Because both kinds share one map,
    /// an advisory Id equal to a proposal Id would make one read the other's mark.
    /// </summary>
    [Parameter]
    public IReadOnlyDictionary<string, bool> Decisions { get; set; } = new Dictionary<string, bool>();

    [Parameter]
    public EventCallback<string> OnAcknowledgeAdvisory { get; set; }

    [Parameter]
    public string? ProjectRoot { get; set; }

    [Parameter]
    public EventCallback<string> OnAccept { get; set; }

    [Parameter]
    public EventCallback<string> OnReject { get; set; }

    [Parameter]
    public EventCallback OnAcceptAll { get; set; }

    [Parameter]
    public EventCallback OnRejectAll { get; set; }

    [Parameter]
    public EventCallback OnReset { get; set; }

    [Parameter]
    public EventCallback OnFinish { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Renders nothing while closed, or when there is neither a proposal nor an advisory to
        // review, so the header never appears with an empty body.
        if (!Open || (Proposals.Count == 0 && Advisories.Count == 0))
        {
            return;
        }

        // Sequence numbers are fixed literals per source position, which lets the renderer diff
        // efficiently. Reusing the same numbers inside the loops is expected. They must not be
        // computed from a counter, and new elements need their own unused numbers.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "h-full flex flex-col");

        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "px-6 py-3 border-b flex items-center gap-3 shrink-0");
        builder.OpenComponent<LucideIcon>(4);
        builder.AddComponentParameter(5, "Name", "sparkles");
        builder.AddComponentParameter(6, "Size", 16);
        builder.AddComponentParameter(7, "Class", "text-primary");
        builder.CloseComponent();
        builder.OpenElement(8, "h2");
        builder.AddAttribute(9, "class", "text-base font-semibold");
        builder.AddContent(10, HeaderTitle);
        builder.CloseElement();
        // The cost is shown only when AnalysisCost produced text.
        if (AnalysisCost is { } cost)
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "text-xs text-muted-foreground tabular-nums");
            builder.AddContent(13, "analysis cost ");
            builder.AddContent(14, cost);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "flex-1 overflow-y-auto px-6 py-4 space-y-4");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "w-full max-w-3xl space-y-4");

        if (Advisories.Count > 0)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "space-y-2");

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "flex items-center gap-2 text-xs font-medium uppercase tracking-wide text-amber-600");
            builder.OpenComponent<LucideIcon>(23);
            builder.AddComponentParameter(24, "Name", "circle-alert");
            builder.AddComponentParameter(25, "Size", 13);
            builder.CloseComponent();
            builder.AddMarkupContent(26, "Possible tooling problems — not a test change");
            builder.CloseElement();

            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "rounded-md border border-amber-500/50 bg-amber-500/15 px-3 py-2 text-sm font-medium text-amber-800");
            builder.AddContent(29, SupportLead);
            builder.AddMarkupContent(30, " Please reach out to an BridaVan solution engineer at ");
            builder.AddMarkupContent(31, "<a href=\"mailto:support@vendor.example\" class=\"underline\">support@vendor.example</a>.");
            builder.CloseElement();

            foreach (DreamAdvisory advisory in Advisories)
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "rounded-md border border-amber-500/40 bg-amber-500/5 p-3 space-y-2 " + AdvisoryCardClass(advisory.Id));

                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "flex items-center gap-2 text-xs text-muted-foreground");
                builder.OpenElement(36, "span");
                builder.AddAttribute(37, "class", "px-1.5 py-0.5 rounded bg-amber-500/15 text-amber-700 font-medium");
                builder.AddContent(38, CategoryLabel(advisory.Category));
                builder.CloseElement();
                builder.OpenElement(39, "span");
                builder.AddContent(40, TestsLabel(advisory.SourceTest, advisory.AlsoFromTests));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "text-sm font-semibold text-foreground");
                builder.AddContent(43, advisory.Summary);
                builder.CloseElement();

                // The detail block is left out when there is no detail, rather than rendering an
                // empty line.
                if (!string.IsNullOrEmpty(advisory.Detail))
                {
                    builder.OpenElement(44, "div");
                    builder.AddAttribute(45, "class", "text-sm text-muted-foreground");
                    builder.AddContent(46, advisory.Detail);
                    builder.CloseElement();
                }

                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "flex items-center justify-end gap-2");
                builder.OpenComponent<BbButton>(49);
                builder.AddComponentParameter(50, "Variant", IsAcknowledged(advisory.Id) ? ButtonVariant.Default : ButtonVariant.Outline);
                builder.AddComponentParameter(51, "Size", ButtonSize.Small);
                // The lambda captures the foreach variable. Each iteration gets a fresh variable,
                // so every button reports its own advisory's Id.
                builder.AddComponentParameter(52, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAcknowledgeAdvisory.InvokeAsync(advisory.Id)));
                builder.AddAttribute(53, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<LucideIcon>(54);
                    content.AddComponentParameter(55, "Name", "check");
                    content.AddComponentParameter(56, "Size", 13);
                    content.AddComponentParameter(57, "Class", "mr-1.5");
                    content.CloseComponent();
                    content.AddContent(58, IsAcknowledged(advisory.Id) ? "Acknowledged" : "Acknowledge");
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // The separator appears only when both sections are present.
        if (Advisories.Count > 0 && Proposals.Count > 0)
        {
            builder.AddMarkupContent(59, "<div role=\"separator\" class=\"border-t\"></div>");
        }

        if (Proposals.Count > 0)
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "flex flex-wrap items-center gap-3 border-b pb-2");
            builder.AddMarkupContent(62, "<span class=\"text-xs font-medium uppercase tracking-wide text-muted-foreground\">Proposed changes</span>");
            builder.OpenElement(63, "span");
            builder.AddAttribute(64, "class", "text-xs text-muted-foreground tabular-nums");
            builder.AddContent(65, Summary());
            builder.CloseElement();

            builder.OpenElement(66, "div");
            builder.AddAttribute(67, "class", "ml-auto flex items-center gap-2");

            builder.OpenComponent<BbButton>(68);
            builder.AddComponentParameter(69, "Variant", ButtonVariant.Ghost);
            builder.AddComponentParameter(70, "Size", ButtonSize.Small);
            builder.AddComponentParameter(71, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnReset));
            // Stays disabled until at least one proposal has a mark, since Reset would otherwise
            // do nothing.
            builder.AddComponentParameter(72, "Disabled", !AnyProposalDecided);
            builder.AddComponentParameter(73, "title", "Clear every proposal's mark — nothing is applied");
            builder.AddAttribute(74, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<LucideIcon>(75);
                content.AddComponentParameter(76, "Name", "rotate-ccw");
                content.AddComponentParameter(77, "Size", 13);
                content.AddComponentParameter(78, "Class", "mr-1.5");
                content.CloseComponent();
                content.AddMarkupContent(79, "Reset");
            }));
            builder.CloseComponent();

            builder.OpenComponent<BbButton>(80);
            builder.AddComponentParameter(81, "Variant", ButtonVariant.Outline);
            builder.AddComponentParameter(82, "Size", ButtonSize.Small);
            builder.AddComponentParameter(83, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRejectAll));
            builder.AddAttribute(84, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<LucideIcon>(85);
                content.AddComponentParameter(86, "Name", "x");
                content.AddComponentParameter(87, "Size", 13);
                content.AddComponentParameter(88, "Class", "mr-1.5");
                content.CloseComponent();
                content.AddMarkupContent(89, "Reject all");
            }));
            builder.CloseComponent();

            builder.OpenComponent<BbButton>(90);
            builder.AddComponentParameter(91, "Variant", ButtonVariant.Outline);
            builder.AddComponentParameter(92, "Size", ButtonSize.Small);
            builder.AddComponentParameter(93, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAcceptAll));
            builder.AddAttribute(94, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<LucideIcon>(95);
                content.AddComponentParameter(96, "Name", "check-check");
                content.AddComponentParameter(97, "Size", 13);
                content.AddComponentParameter(98, "Class", "mr-1.5");
                content.CloseComponent();
                content.AddMarkupContent(99, "Accept all");
            }));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        // Folders appear in the order of their first file in the sorted list, and cards within a
        // folder keep that sorted order. With no proposals this produces no groups.
        foreach (IGrouping<string, DreamProposal> folder in ProposalsInTreeOrder().GroupBy(p => FolderOf(p.TargetFile)))
        {
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "space-y-2");

            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "flex items-center gap-1.5 text-xs font-medium text-muted-foreground");
            builder.OpenComponent<LucideIcon>(104);
            builder.AddComponentParameter(105, "Name", "folder");
            builder.AddComponentParameter(106, "Size", 13);
            builder.CloseComponent();
            builder.OpenElement(107, "span");
            builder.AddAttribute(108, "class", "font-mono");
            builder.AddContent(109, folder.Key);
            builder.CloseElement();
            builder.CloseElement();

            foreach (DreamProposal proposal in folder)
            {
                builder.OpenElement(110, "div");
                builder.AddAttribute(111, "class", "rounded-md border p-3 space-y-2 " + CardClass(proposal.Id));

                builder.OpenElement(112, "div");
                builder.AddAttribute(113, "class", "flex items-center gap-2 text-xs text-muted-foreground");
                builder.OpenElement(114, "span");
                builder.AddAttribute(115, "class", "font-mono");
                builder.AddContent(116, FileName(proposal.TargetFile));
                builder.CloseElement();
                // A revert replaces the kind label with its own badge.
                if (proposal.IsRevert)
                {
                    builder.AddMarkupContent(117, "<span class=\"px-1.5 py-0.5 rounded bg-amber-500/15 text-amber-600 font-medium\">revert — earlier change didn't help</span>");
                }
                else
                {
                    builder.OpenElement(118, "span");
                    builder.AddAttribute(119, "class", "px-1.5 py-0.5 rounded bg-muted");
                    // Every kind other than Append is labeled "refine" here.
                    builder.AddContent(120, proposal.Kind == EditKind.Append ? "append" : "refine");
                    builder.CloseElement();
                }
                builder.CloseElement();

                // The removed text is shown only for a refine that has prior text; an append shows
                // only the added line.
                if (proposal.Kind == EditKind.Refine && !string.IsNullOrEmpty(proposal.Before))
                {
                    builder.OpenElement(121, "pre");
                    builder.AddAttribute(122, "class", "text-xs bg-rose-500/10 text-rose-700 rounded px-2 py-1 whitespace-pre-wrap");
                    builder.AddContent(123, "- ");
                    builder.AddContent(124, proposal.Before);
                    builder.CloseElement();
                }

                builder.OpenElement(125, "pre");
                builder.AddAttribute(126, "class", "text-xs bg-emerald-500/10 text-emerald-700 rounded px-2 py-1 whitespace-pre-wrap");
                builder.AddContent(127, "+ ");
                builder.AddContent(128, proposal.After);
                builder.CloseElement();

                builder.OpenElement(129, "div");
                builder.AddAttribute(130, "class", "text-xs text-muted-foreground space-y-0.5");
                builder.OpenElement(131, "div");
                builder.AddContent(132, proposal.Rationale);
                builder.CloseElement();
                builder.OpenElement(133, "div");
                builder.AddContent(134, Evidence(proposal));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(135, "div");
                builder.AddAttribute(136, "class", "flex items-center justify-end gap-2");

                builder.OpenComponent<BbButton>(137);
                // A rejected card uses the destructive style and gains an x icon, so its state can
                // be seen without reading the label.
                builder.AddComponentParameter(138, "Variant", IsRejected(proposal.Id) ? ButtonVariant.Destructive : ButtonVariant.Ghost);
                builder.AddComponentParameter(139, "Size", ButtonSize.Small);
                // As with the advisory buttons, each card's handler captures its own proposal's
                // Id.
                builder.AddComponentParameter(140, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnReject.InvokeAsync(proposal.Id)));
                builder.AddAttribute(141, "ChildContent", (RenderFragment)(content =>
                {
                    if (IsRejected(proposal.Id))
                    {
                        content.OpenComponent<LucideIcon>(142);
                        content.AddComponentParameter(143, "Name", "x");
                        content.AddComponentParameter(144, "Size", 13);
                        content.AddComponentParameter(145, "Class", "mr-1.5");
                        content.CloseComponent();
                    }
                    content.AddContent(146, IsRejected(proposal.Id) ? "Rejected" : "Reject");
                }));
                builder.CloseComponent();

                builder.OpenComponent<BbButton>(147);
                builder.AddComponentParameter(148, "Variant", IsAccepted(proposal.Id) ? ButtonVariant.Default : ButtonVariant.Outline);
                builder.AddComponentParameter(149, "Size", ButtonSize.Small);
                builder.AddComponentParameter(150, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnAccept.InvokeAsync(proposal.Id)));
                builder.AddAttribute(151, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<LucideIcon>(152);
                    content.AddComponentParameter(153, "Name", "check");
                    content.AddComponentParameter(154, "Size", 13);
                    content.AddComponentParameter(155, "Class", "mr-1.5");
                    content.CloseComponent();
                    content.AddContent(156, IsAccepted(proposal.Id) ? "Accepted" : "Accept");
                }));
                builder.CloseComponent();

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(157, "footer");
        builder.AddAttribute(158, "class", "flex items-center justify-end gap-2 px-6 py-3 border-t shrink-0");
        builder.AddMarkupContent(159, "<span class=\"mr-auto text-xs text-muted-foreground\">Your choices are kept when you close. Nothing changes until you click Finish.</span>");

        builder.OpenComponent<BbButton>(160);
        builder.AddComponentParameter(161, "Variant", ButtonVariant.Ghost);
        builder.AddComponentParameter(162, "Size", ButtonSize.Small);
        builder.AddComponentParameter(163, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddAttribute(164, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(165, "Close");
        }));
        builder.CloseComponent();

        builder.OpenComponent<BbButton>(166);
        builder.AddComponentParameter(167, "Variant", ButtonVariant.Default);
        builder.AddComponentParameter(168, "Size", ButtonSize.Small);
        builder.AddComponentParameter(169, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnFinish));
        builder.AddAttribute(170, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LucideIcon>(171);
            content.AddComponentParameter(172, "Name", "check-check");
            content.AddComponentParameter(173, "Size", 13);
            content.AddComponentParameter(174, "Class", "mr-1.5");
            content.CloseComponent();
            content.AddMarkupContent(175, "Finish");
        }));
        builder.CloseComponent();

        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Null when there is no session or no cost; the header then leaves out the cost span entirely.
    /// </summary>
    private string? AnalysisCost => DreamCostFormat.Approx(Session?.Cost);

    /// The header names whichever buckets the analysis filled — a tool/SDK pass alone
    /// produces advisories but no changes, so it must not read as "Review 0/3 changes".
    private string HeaderTitle
    {
        get
        {
            List<string> parts = [];
            if (Proposals.Count > 0)
            {
                // Singular or plural by count, for example "1 proposed change" or "3 proposed
                // changes". When both lists are filled the parts are joined with " and ".
                parts.Add($"{Proposals.Count} proposed {(Proposals.Count == 1 ? "change" : "changes")}");
            }
            if (Advisories.Count > 0)
            {
                parts.Add($"{Advisories.Count} possible {(Advisories.Count == 1 ? "problem" : "problems")}");
            }

            // The plain "Review" fallback appears only if both lists are empty, which the early
            // return in BuildRenderTree already prevents.
            return parts.Count == 0 ? "Review" : "Review " + string.Join(" and ", parts);
        }
    }

    /// <summary>
    /// Reads the same true value that IsAccepted reads; only the Id tells an acknowledged advisory
    /// from an accepted proposal.
    /// </summary>
    private bool IsAcknowledged(string id) => Decisions.TryGetValue(id, out bool v) && v;

    /// The support sentence, singular or plural by the advisory count.
    private string SupportLead =>
        Advisories.Count == 1
            ? "This looks like it may need BridaVan's help, not a change to your test."
            : "These look like they may need BridaVan's help, not a change to your tests.";

    /// The source test of a card, followed by every corroborating test.
    private static string TestsLabel(string sourceTest, IReadOnlyList<string> alsoFrom) =>
        alsoFrom.Count == 0 ? sourceTest : string.Join(", ", alsoFrom.Prepend(sourceTest));

    /// <summary>
    /// Acknowledged advisories get a ring; open ones keep the base card style.
    /// </summary>
    private string AdvisoryCardClass(string id) => IsAcknowledged(id) ? "ring-1 ring-primary/40" : "";

    /// Project-relative path with forward slashes — the tree the file picker mirrors.
    private string RelativePath(string file) =>
        (ProjectRoot is not null ? Path.GetRelativePath(ProjectRoot, file) : file).Replace('\\', '/');

    /// The Test Center folder a proposal's test lives in.
    private string FolderOf(string file)
    {
        string rel = RelativePath(file);
        int slash = rel.LastIndexOf('/');
        // For example, "tests/login/a.spec" gives "tests/login". A path with no slash falls under
        // "/" so that it still forms a group.
        return slash < 0 ? "/" : rel[..slash];
    }

    /// Diffs render grouped by folder, so cards are laid out in Test Center's own tree
    /// order: files under the tests folder come first, then every other file, each
    /// block sorted by tree path.
    private IEnumerable<DreamProposal> ProposalsInTreeOrder() =>
        Proposals
            .OrderBy(p => RelativePath(p.TargetFile).StartsWith(TestsPath.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(p => RelativePath(p.TargetFile), TreeOrder.Paths);

    private static string Evidence(DreamProposal proposal)
    {
        string from = "from " + TestsLabel(proposal.SourceTest, proposal.AlsoFromTests);
        // When Confidence has a value it goes in front, for example "{c} · from a, b". Otherwise
        // only the test list is shown.
        return proposal.Confidence is { } c ? $"{c} · {from}" : from;
    }

    private static string CategoryLabel(DreamAdvisoryCategory category) => category switch
    {
        DreamAdvisoryCategory.ToolProblem => "Tool problem",
        DreamAdvisoryCategory.SdkProblem => "SDK problem",
        DreamAdvisoryCategory.EnvironmentProblem => "Environment problem",
        _ => "Possible problem",
    };

    /// True once the reviewer has decided anything — gates the Reset button.
    private bool AnyProposalDecided => Proposals.Any(p => Decisions.ContainsKey(p.Id));

    private bool IsAccepted(string id) => Decisions.TryGetValue(id, out bool v) && v;
    private bool IsRejected(string id) => Decisions.TryGetValue(id, out bool v) && !v;

    /// <summary>
    /// Accepted is checked first. A key is either true or false, so at most one of the two styles
    /// can apply.
    /// </summary>
    private string CardClass(string id) =>
        IsAccepted(id) ? "border-primary/40 bg-primary/5" :
        IsRejected(id) ? "border-border opacity-60" :
        "border-border";

    private string Summary()
    {
        int accepted = Proposals.Count(p => IsAccepted(p.Id));
        int rejected = Proposals.Count(p => IsRejected(p.Id));
        // Anything without an entry in Decisions counts as open. For example, 5 proposals with 2
        // accepted and 1 rejected give "2 accepted · 1 rejected · 2 open". Once nothing is open,
        // the open part is dropped rather than shown as "0 open".
        int open = Proposals.Count - accepted - rejected;
        return open > 0 ? $"{accepted} accepted · {rejected} rejected · {open} open" : $"{accepted} accepted · {rejected} rejected";
    }

    /// <summary>
    /// Only the name is shown on the card, because the folder heading already shows the path.
    /// </summary>
    private static string FileName(string path) => Path.GetFileName(path);
}
