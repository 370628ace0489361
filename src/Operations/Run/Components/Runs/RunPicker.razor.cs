using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.TestCenter.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// Jumps between the runs and, within the selected run, between its conversation, summary and
/// tests.
///
/// One control holds both levels: the run is the area, and the rest is what of it to read.
/// Delegates to <see cref="PaneSwitcher{T}" />.
///
/// Runs that are still on the machine come first, then the finished ones.
/// </summary>
public class RunPicker : ComponentBase
{
    /// <summary>The finished runs to pick from.</summary>
    [Parameter]
    [EditorRequired]
    public IReadOnlyList<RunSummary> Runs { get; set; } = Array.Empty<RunSummary>();

    /// <summary>What the runs are being filtered down by.</summary>
    [Parameter]
    public RunSearch Search { get; set; } = RunSearch.None;

    /// <summary>Runs that are still on the machine, alongside the finished ones.</summary>
    [Inject]
    private IRunQueue RunsSvc { get; set; } = null!;

    /// <summary>The finished run the page is showing, or <c>null</c> on a live one.</summary>
    [Parameter]
    public RunSummary? SelectedRun { get; set; }

    /// <summary>The test report being read inside that run.</summary>
    [Parameter]
    public TestSummary? SelectedTest { get; set; }

    /// <summary>The run the page is showing while it is still going, or <c>null</c>.</summary>
    [Parameter]
    public Services.Runs.Run? ActiveRun { get; set; }

    /// <summary>Whether the page is reading the run's conversation rather than listing it.</summary>
    [Parameter]
    public bool ShowingConversation { get; set; }

    /// <summary>Whether the page is reading the run's summary rather than listing it.</summary>
    [Parameter]
    public bool ShowingSummary { get; set; }

    /// <summary>A run that is still going was picked.</summary>
    [Parameter]
    public EventCallback<Services.Runs.Run> OnSelectActive { get; set; }

    /// <summary>A finished run was picked as what there is to read. The page decides what there is to show of it.</summary>
    [Parameter]
    public EventCallback<RunSummary> OnSelectRun { get; set; }

    /// <summary>The conversation within the selected run.</summary>
    [Parameter]
    public EventCallback<RunSummary> OnSelectConversation { get; set; }

    /// <summary>The summary within the selected run.</summary>
    [Parameter]
    public EventCallback<RunSummary> OnSelectSummary { get; set; }

    /// <summary>A test within the selected run.</summary>
    [Parameter]
    public EventCallback<TestSummary> OnSelectTest { get; set; }

    #region Render

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The run switcher is the outer component; the section switcher is its child content, so
        // both levels read as one control.
        builder.OpenComponent<PaneSwitcher<string>>(0);
        builder.AddComponentParameter(1, nameof(PaneSwitcher<string>.Area), "Runs");
        builder.AddComponentParameter(2, nameof(PaneSwitcher<string>.Options), RunChoices);
        builder.AddComponentParameter(3, nameof(PaneSwitcher<string>.Value), CurrentRunKey);
        // Picks come back as keys; PickRunAsync maps them back to a live run or a finished one by
        // prefix.
        builder.AddComponentParameter(4, nameof(PaneSwitcher<string>.ValueChanged), EventCallback.Factory.Create<string>(this, PickRunAsync));
        builder.AddComponentParameter(5, nameof(PaneSwitcher<string>.Placeholder), "Pick a run");
        builder.AddComponentParameter(6, nameof(PaneSwitcher<string>.Stepper), true);
        builder.AddComponentParameter(7, nameof(PaneSwitcher<string>.PreviousLabel), "Newer run");
        builder.AddComponentParameter(8, nameof(PaneSwitcher<string>.NextLabel), "Older run");
        builder.AddComponentParameter(9, nameof(PaneSwitcher<string>.Class), "bridavan-run-picker");

        // The section switcher is shown only for a finished run that has something in it to read.
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(builder2 =>
        {
            // A live run has no sections to read, so the section switcher stays hidden while one
            // is shown.
            if (ActiveRun is not null)
            {
                return;
            }

            var selected = SelectedRun;

            if (selected is null)
            {
                return;
            }

            var views = ViewChoices(selected);

            // A finished run with no conversation, no summary and no tests gets no section
            // switcher at all, rather than an empty one.
            if (views is not { Count: > 0 })
            {
                return;
            }

            // Sequence numbers are fixed per position so the diff keeps the chevron and the select
            // matched across renders.
            builder2.OpenComponent<BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(11);
            builder2.AddComponentParameter(12, nameof(BlazorBlueprint.Icons.Lucide.Components.LucideIcon.Name), "chevron-right");
            builder2.AddComponentParameter(13, nameof(BlazorBlueprint.Icons.Lucide.Components.LucideIcon.Size), 14);
            builder2.AddComponentParameter(14, nameof(BlazorBlueprint.Icons.Lucide.Components.LucideIcon.Class), "bridavan-section-select__area");
            builder2.CloseComponent();

            builder2.AddMarkupContent(15, "\n        ");

            builder2.OpenComponent<OptionSelect<string>>(16);
            // Views are built once per render and passed in, so the list shown and the emptiness
            // check above always agree.
            builder2.AddComponentParameter(17, nameof(OptionSelect<>.Options), views);
            builder2.AddComponentParameter(18, nameof(OptionSelect<>.Value), CurrentViewKey);
            builder2.AddComponentParameter(19, nameof(OptionSelect<>.ValueChanged), EventCallback.Factory.Create<string>(this, PickViewAsync));
            builder2.AddComponentParameter(20, nameof(OptionSelect<>.AriaLabel), "What of the run to read");
            builder2.AddComponentParameter(21, nameof(OptionSelect<>.Placeholder), "Pick a test");
            builder2.AddComponentParameter(22, nameof(OptionSelect<>.TriggerClass), "bridavan-pane-switcher__trigger");
            builder2.CloseComponent();
        }));

        builder.CloseComponent();
    }
    #endregion

    #region Model

    /// <summary>Only runs still going, the queued ones first.</summary>
    private List<Services.Runs.Run> LiveRuns()
    {
        // Sorted newest first before splitting, so both the queued and the running group keep that
        // order.
        var running = RunsSvc.GetRuns().Where(r => !r.IsEnded)
                             .OrderByDescending(r => r.StartedAt)
                             .ToList();

        // QueuedReason is asked per run; a run counts as queued only while it returns a reason.
        var queued = running.Where(r => RunsSvc.QueuedReason(r) is not null).ToList();

        List<Services.Runs.Run> result = new();
        result.AddRange(queued);
        // Except leaves out the queued runs already added, so a run never appears twice; it also
        // drops duplicate runs within the running ones.
        result.AddRange(running.Except(queued));

        return result;
    }

    /// <summary>The finished runs that match the search, in the history's day groups, flattened.</summary>
    private List<RunSummary> History() => RunHistoryList.Visible(RunHistoryList.Matching(Runs, Search),
                                                                SelectedRun, Search.IsActive, RunHistoryList.Today())
                                                       .SelectMany(g => g.Runs)
                                                       .ToList();

    /// <summary>
    /// Live runs first, queued ahead of running, then the finished ones.
    ///
    /// Day-relative times for the finished ones: "14:22" is a clock, "Yesterday" is a meaning, and
    /// which of a few two-minute-apart runs is which is the whole reason to open the switcher.
    /// </summary>
    private IReadOnlyList<Choice<string>> RunChoices
    {
        get
        {
            // Taken once so every finished run's label is measured against the same day, even if
            // midnight passes while the list is built.
            var today = RunHistoryList.Today();

            var live = LiveRuns().Select(r => RunsSvc.QueuedReason(r) is null
                                                  ? new Choice<string>(LivePrefix + r.RunId, RunDisplay.Name(r), RunDisplay.Tone(r.Status), "running")
                                                  : new Choice<string>(LivePrefix + r.RunId, RunDisplay.Name(r), StatusTone.Neutral, "queued"));

            // Finished runs are keyed by full path, live ones by run id; the prefixes keep the two
            // kinds of key from colliding, e.g. "live:42" against "run:/results/42".
            var done = History().Select(r => new Choice<string>(RunPrefix + r.FullPath, r.Title, RunDisplay.Tone(r), RunHistoryList.When(r, today)));

            List<Choice<string>> all = new();
            all.AddRange(live);
            all.AddRange(done);

            return all;
        }
    }

    /// <summary>What the page is showing, in the run switcher's terms, or none.</summary>
    private string? CurrentRunKey =>
        ActiveRun is { } active         ? LivePrefix + active.RunId
        : SelectedRun is { } run ? RunPrefix + run.FullPath : null;

    /// <summary>What is shown of a finished run, in the section switcher's terms, or none.</summary>
    private string? CurrentViewKey
    {
        get
        {
            // Conversation, then summary, then a test: if more than one flag is set, the first in
            // this order is the one shown as picked.
            if (ShowingConversation)
            {
                return ConversationKey;
            }

            if (ShowingSummary)
            {
                return SummaryKey;
            }

            // Test keys use the folder, not the name, so two tests with the same name still have
            // distinct keys.
            return SelectedTest is { } test ? TestPrefix + test.Folder : null;
        }
    }

    /// <summary>The finished run's own sections: its conversation, its summary, its tests.</summary>
    internal static List<Choice<string>> ViewChoices(RunSummary run)
    {
        List<Choice<string>> options = new();

        // Conversation and summary are offered only when their file paths exist; tests always
        // follow, in the run's own order.
        if (run.ConversationPath is not null)
        {
            options.Add(new(ConversationKey, "Conversation log"));
        }

        if (run.SummaryReportPath is not null)
        {
            options.Add(new(SummaryKey, "Summary report"));
        }

        options.AddRange(run.Tests.Select(t => new Choice<string>(TestPrefix + t.Folder, t.Name)));

        return options;
    }

    private async Task PickRunAsync(string? key)
    {
        // A cleared selection is ignored rather than reported as a pick of nothing.
        if (key is null)
        {
            return;
        }

        if (key.StartsWith(LivePrefix, StringComparison.Ordinal))
        {
            var id = key[LivePrefix.Length..];

            // The live list is read again at pick time; a run that ended since the list was drawn
            // is no longer found, and the pick is dropped.
            if (LiveRuns().FirstOrDefault(r => r.RunId == id) is { } active)
            {
                await OnSelectActive.InvokeAsync(active);
            }

            return;
        }

        // Any key without the live prefix is taken as a finished-run key; the path is looked up in
        // Runs, not in the filtered history, so a run matched by search still resolves.
        var path = key[RunPrefix.Length..];

        if (Runs.FirstOrDefault(r => r.FullPath == path) is { } run)
        {
            await OnSelectRun.InvokeAsync(run);
        }
    }

    private async Task PickViewAsync(string? key)
    {
        // Sections only exist inside a finished run, so a pick with no run selected does nothing.
        if (key is null || SelectedRun is not { } run)
        {
            return;
        }

        if (key == ConversationKey)
        {
            await OnSelectConversation.InvokeAsync(run);
        }
        else if (key == SummaryKey)
        {
            await OnSelectSummary.InvokeAsync(run);
        }
        else if (run.Tests.FirstOrDefault(t => TestPrefix + t.Folder == key) is { } test)
        {
            await OnSelectTest.InvokeAsync(test);
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Keys are plain strings combining a prefix with an id, path or folder; changing a prefix
    /// changes every key built and parsed with it.
    /// </summary>
    internal const string LivePrefix = "live:";

    internal const string RunPrefix = "run:";

    internal const string ConversationKey = "conversation";

    internal const string SummaryKey = "summary";

    internal const string TestPrefix = "test:";
    #endregion
}
