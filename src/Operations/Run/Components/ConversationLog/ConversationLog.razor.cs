using BridaVan.DesignSystem;
using BridaVan.Operations.Run.Components.Runs;
using BridaVan.Operations.Run.Models;
using BridaVan.Operations.Run.Services;
using BridaVan.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BridaVan.Operations.Run.Components.ConversationLog;

/// <summary>
/// Live view of one run's conversation. Parameters are re-grouped only when the Messages reference
/// changes, so a caller that mutates the same list in place will not see the stream update.
/// </summary>
public class ConversationLog : ComponentBase, IDisposable
{

    /// <summary> The conversation in wire order. </summary>
    [Parameter] public IReadOnlyList<ConversationMessage> Messages { get; set; } = [];

    /// <summary> <see langword="true"/> while the run is in progress. </summary>
    [Parameter] public bool IsRunning { get; set; }

    /// <summary>
    /// The run's act in flight, supplied by the page. It is resolved against the
    /// grouped acts of <see cref="Messages"/> before use.
    /// </summary>
    [Parameter] public int? ActiveActId { get; set; }

    /// <summary>
    /// Resolved against the grouped acts rather than used raw, so an id the page supplies that
    /// matches no shown act does not light up a block.
    /// </summary>
    private int? EffectiveActiveActId => ActiveActResolver.Resolve(_acts, ActiveActId, IsRunning);

    /// <summary> The project the run belongs to; handed to every act block. </summary>
    [Parameter] public string ProjectRoot { get; set; } = null!;

    /// <summary>
    /// Fires when the stop control is clicked. The control only renders while the
    /// run is in progress and this callback is bound.
    /// </summary>
    [Parameter] public EventCallback OnStop { get; set; }

    /// <summary>
    /// Whether a stop request is outstanding — the control then shows a spinner
    /// and is disabled.
    /// </summary>
    [Parameter] public bool StopPending { get; set; }

    /// <summary>The headline above the stream — status, identity, trigger and artifacts.</summary>
    [Parameter] public ConversationHeadline Headline { get; set; } = ConversationHeadline.None;

    /// <summary>
    /// An idle line for the empty stream; it may span several lines separated by newlines.
    /// </summary>
    [Parameter] public string? EmptyMessage { get; set; }

    /// <summary>Lines for the empty stream: the run's system notes, plus the idle line where it applies.</summary>
    private IReadOnlyList<string> EmptyLines()
    {
        // Only system messages with text or notice content count; any other content yields null
        // and is dropped by OfType<string>.
        var detail = Messages.Where(m => m.Role == Role.System)
                             .Select(m => (m.Content as TextContent)?.Text ?? (m.Content as NoticeContent)?.Text)
                             .OfType<string>()
                             .ToList();

        // Once the run is over, its own notes say enough.
        if (!IsRunning && detail.Count > 0)
        {
            // A finished run with its own notes shows only those notes, never the idle line.
            return detail;
        }

        // Null or empty idle text adds nothing, so while running with no notes this returns an
        // empty list and the stream is rendered instead.
        if (string.IsNullOrEmpty(EmptyMessage))
        {
            return detail;
        }

        // For example, one note plus an idle line "a\nb" gives three lines: the note, "a", "b".
        return [.. detail, .. EmptyMessage.Split('\n')];
    }

    /// <summary>Cached jump targets for the test tiles.</summary>
    private IReadOnlyList<TestTile> _tiles = [];

    /// <summary>
    /// Only the acts between setup and teardown; the pre-run and after-run stages are held apart
    /// and rendered by their own blocks.
    /// </summary>
    private List<GroupedAct> _acts = [];
    private GroupedAct? _beforeTheTests;
    private GroupedAct? _afterTheTests;

    /// <summary>Stream header label for pre-roll rendered by <c>SurfaceStageBlock</c>.</summary>
    public const string SetupTitle = "Surface setup";

    /// <summary>Stream header label for post-teardown rendered by <c>SurfaceStageBlock</c>.</summary>
    public const string TeardownTitle = "Surface teardown";

    /// <summary>
    /// The act to reveal after a tile jump. The nonce rises on every jump, so jumping to the same
    /// act twice still hands ActBlock a changed value.
    /// </summary>
    private int? _revealActId;
    private int _revealNonce;
    /// <summary>
    /// Set by JumpTo and consumed on the next after-render, once the revealed act exists in the
    /// DOM.
    /// </summary>
    private int? _jumpTarget;

    /// <summary>
    /// New output keeps the stream scrolled to the bottom unless the user opts out.
    /// </summary>
    private bool _autoFollow = true;

    /// <summary><see cref="Messages"/> as of the last re-group — see <see cref="RegroupIfChanged"/>.</summary>
    private IReadOnlyList<ConversationMessage>? _lastInput;
    /// <summary>
    /// Compared on each re-group to tell real growth from a new list of the same length.
    /// </summary>
    private int _lastMessageCount;

    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);

    private Timer? _tick;

    private bool _scrollPending;

    [Inject] private IJSRuntime JS { get; set; } = null!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "cl");
        // Fixed header: stays pinned while the stream below scrolls.
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "cl-toolbar");

        if (Headline.Status is { } status)
        {
            // Dot only — the page title and the surrounding chrome already name
            // the run, so a word here would just repeat them.
            __builder.OpenElement(4, "span");
            __builder.AddAttribute(5, "class", "cl-toolbar__dot " + StatusTones.DotClass(RunDisplay.Tone(status)));
            __builder.AddAttribute(6, "role", "img");
            __builder.AddAttribute(7, "aria-label", status);
            __builder.AddAttribute(8, "title", status);
            __builder.CloseElement();
        }

        if (Headline.Identity.KindIcon is { } kindIcon)
        {
            // Glyph-only.
            __builder.OpenElement(9, "span");
            __builder.AddAttribute(10, "class", "cl-toolbar__kind");
            __builder.AddAttribute(11, "title", Headline.Identity.KindTooltip);
            __builder.OpenComponent<BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(12);
            __builder.AddComponentParameter(13, "Name", kindIcon);
            __builder.AddComponentParameter(14, "Size", 14);
            __builder.AddComponentParameter(15, "AriaLabel", Headline.Identity.KindTooltip);
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        if (Headline.DisplayName is { } title)
        {
            __builder.OpenElement(16, "span");
            __builder.AddAttribute(17, "class", "cl-toolbar__title");
            __builder.AddAttribute(18, "title", Headline.Identity.Name);
            __builder.AddContent(19, title);
            __builder.CloseElement();
        }
        else
        {
            __builder.AddMarkupContent(20, "<span class=\"cl-toolbar__title\">Conversation</span>");
        }

        // Facts are taken at the current time, so the ticking timer's re-render keeps elapsed
        // values fresh.
        if (Headline.FactsAt(DateTimeOffset.Now, _tiles.Count > 0) is { Count: > 0 } facts)
        {
            // Every fact — trigger origin included — trails the header separated
            // by middots.
            __builder.OpenElement(21, "span");
            __builder.AddAttribute(22, "class", "cl-toolbar__count mono");
            __builder.AddAttribute(23, "title", Headline.Identity.TriggerDetail);
            for (var i = 0; i < facts.Count; i++)
            {
                if (i > 0) __builder.AddMarkupContent(24, "<span class=\"cl-toolbar__sep\"> · </span>");
                __builder.OpenElement(25, "span");
                __builder.AddAttribute(26, "class", facts[i].Class);
                __builder.AddContent(27, facts[i].Text);
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        __builder.OpenElement(28, "div");
        __builder.AddAttribute(29, "class", "cl-toolbar__controls");
        if (IsRunning)
        {
            __builder.OpenElement(30, "button");
            __builder.AddAttribute(31, "type", "button");
            __builder.AddAttribute(32, "class", "cl-autofollow " + (_autoFollow ? "cl-autofollow--on" : ""));
            __builder.AddAttribute(33, "title", "Auto-scroll to the newest step");
            __builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                ToggleAutoFollowAsync));
            __builder.OpenComponent<BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(35);
            __builder.AddComponentParameter(36, "Name", _autoFollow ? "chevrons-down" : "pause");
            __builder.AddComponentParameter(37, "Size", 13);
            __builder.CloseComponent();
            __builder.AddMarkupContent(38, "\n                    ");
            __builder.AddMarkupContent(39, "<span>Autofollow</span>");
            __builder.CloseElement();
        }

        // Both conditions are needed: an unbound callback would give a button that does nothing.
        if (IsRunning && OnStop.HasDelegate)
        {
            if (StopPending)
            {
                // Disabled while pending, so a double-click cannot queue a second stop.
                __builder.OpenComponent<BlazorBlueprint.Components.BbButton>(40);
                __builder.AddComponentParameter(41, "Variant", BlazorBlueprint.Components.ButtonVariant.Outline);
                __builder.AddComponentParameter(42, "Size", BlazorBlueprint.Components.ButtonSize.Sm);
                __builder.AddComponentParameter(43, "Disabled", true);
                __builder.AddComponentParameter(44, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
                {
                    __builder2.OpenComponent<BlazorBlueprint.Components.BbSpinner>(45);
                    __builder2.AddComponentParameter(46, "Size", BlazorBlueprint.Components.SpinnerSize.Sm);
                    __builder2.AddComponentParameter(47, "Class", "mr-1");
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(48, " Canceling…\n                    ");
                }));
                __builder.CloseComponent();
            }
            else
            {
                __builder.OpenComponent<BlazorBlueprint.Components.BbButton>(49);
                __builder.AddComponentParameter(50, "Variant", BlazorBlueprint.Components.ButtonVariant.Outline);
                __builder.AddComponentParameter(51, "Size", BlazorBlueprint.Components.ButtonSize.Sm);
                __builder.AddComponentParameter(52, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnStop));
                __builder.AddComponentParameter(53, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
                {
                    __builder2.OpenComponent<BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(54);
                    __builder2.AddComponentParameter(55, "Name", "square");
                    __builder2.AddComponentParameter(56, "Size", 12);
                    __builder2.AddComponentParameter(57, "Class", "mr-1");
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(58, " Stop\n                    ");
                }));
                __builder.CloseComponent();
            }
        }

        __builder.CloseElement();
        __builder.CloseElement();

        // Scroll region: the test tiles and the conversation share it.
        if (_tiles.Count > 0)
        {
            __builder.OpenComponent<TestTileStrip>(59);
            __builder.AddComponentParameter(60, "Tiles", _tiles);
            __builder.AddComponentParameter(61, "Summary", Headline.TileSummaryAt(DateTimeOffset.Now, _tiles.Select(t => t.Outcome).ToArray()));
            __builder.AddComponentParameter(62, "OnJump", EventCallback.Factory.Create<TestTile>(this, JumpTo));
            __builder.CloseComponent();
        }

        // The empty notice replaces the stream only when there are no acts and at least one line
        // to show; otherwise the stream renders even if it is empty.
        if (_acts.Count == 0 && EmptyLines() is { Count: > 0 } emptyLines)
        {
            // Nothing grouped yet: show the run's own notes in place of the stream.
            __builder.OpenElement(63, "div");
            __builder.AddAttribute(64, "class", "cl-empty");
            foreach (var line in emptyLines)
            {
                __builder.OpenElement(65, "div");
                __builder.AddContent(66, line);
                __builder.CloseElement();
            }

            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(67, "div");
            __builder.AddAttribute(68, "class", "cl-stream-outer");

            __builder.OpenComponent<SurfaceStageBlock>(69);
            __builder.AddComponentParameter(70, "Title", SetupTitle);
            __builder.AddComponentParameter(71, "Stage", _beforeTheTests);
            __builder.CloseComponent();

            var actOrdinal = 0;
            foreach (var act in _acts)
            {
                actOrdinal++;
                __builder.OpenComponent<ActBlock>(72);
                __builder.AddComponentParameter(73, "Act", act);
                __builder.AddComponentParameter(74, "IsLive", EffectiveActiveActId is { } liveId && act.Id == liveId);
                __builder.AddComponentParameter(75, "Index", actOrdinal);
                // Only the jumped-to act gets the nonce; every other act gets 0, so only that one
                // sees a change.
                __builder.AddComponentParameter(76, "RevealNonce", act.Id == _revealActId ? _revealNonce : 0);
                __builder.AddComponentParameter(77, "ProjectRoot", ProjectRoot);
                __builder.CloseComponent();
            }

            __builder.OpenComponent<SurfaceStageBlock>(78);
            __builder.AddComponentParameter(79, "Title", TeardownTitle);
            __builder.AddComponentParameter(80, "Stage", _afterTheTests);
            __builder.AddComponentParameter(81, "IsLive", IsRunning);
            __builder.CloseComponent();

            // Target for ScrollToBottomAsync; the outer-stream fallback there covers its absence.
            __builder.AddMarkupContent(82, "\n            <div class=\"cl-stream-anchor\"></div>");
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    /// <summary>
    /// Order matters: the tick is synced first, then acts are re-grouped, and tiles are built last
    /// because they read the fresh acts and the resolved active act.
    /// </summary>
    protected override void OnParametersSet()
    {
        SyncTick();
        RegroupIfChanged();
        _tiles = TestTiles.Build(Headline.PlannedTests, _acts, EffectiveActiveActId, Headline.PlannedOutcomes);
    }

    /// <summary>
    /// Re-derives <see cref="_acts"/> from <see cref="Messages"/>, but only when
    /// the parameter reference actually changed.
    /// </summary>
    private void RegroupIfChanged()
    {
        // A reference check rather than a content check keeps re-grouping cheap on every parameter
        // pass, such as timer re-renders.
        if (ReferenceEquals(_lastInput, Messages)) return;
        _lastInput = Messages;
        var grouped = ConversationGrouping.CoalesceFlows(ConversationGrouping.Group(Messages));
        _beforeTheTests = grouped.FirstOrDefault(a => a.IsPreRun);
        _afterTheTests = grouped.FirstOrDefault(a => a.IsAfterRun);
        _acts = grouped.Where(a => !a.IsPreRun && !a.IsAfterRun).ToList();

        // Scroll when messages were added or an act is live. A shrinking or same-size new list
        // with nothing live leaves the position alone.
        if (_autoFollow && (Messages.Count > _lastMessageCount || EffectiveActiveActId is not null))
        {
            _scrollPending = true;
        }

        _lastMessageCount = Messages.Count;
    }

    /// <summary>
    /// Start or stop the once-a-second re-render to match <see cref="Headline"/>.
    /// The clock is a display refresh and nothing more.
    /// </summary>
    private void SyncTick()
    {
        if (Headline.IsTicking)
        {
            // ??= keeps one timer across parameter passes. The callback runs off the render
            // thread, so it must marshal through InvokeAsync.
            _tick ??= new Timer(_ => InvokeAsync(StateHasChanged), null, TickInterval, TickInterval);
        }
        else
        {
            _tick?.Dispose();
            _tick = null;
        }
    }

    public void Dispose()
    {
        _tick?.Dispose();
        _tick = null;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // A pending jump wins over a pending follow scroll and returns early, so the bottom scroll
        // cannot undo it. JumpTo has already cleared _scrollPending.
        if (_jumpTarget is { } id)
        {
            _jumpTarget = null;
            await ScrollToActAsync(id);
            return;
        }

        if (!_scrollPending) return;
        _scrollPending = false;
        await ScrollToBottomAsync();
    }

    /// <summary>
    /// Reveal the tile's act and scroll to it; this turns auto-follow off.
    /// </summary>
    private void JumpTo(TestTile tile)
    {
        // A tile with no act to jump to is ignored, and auto-follow stays as it was.
        if (tile.ActId is not { } actId) return;
        // Auto-follow is switched off so the next burst of output does not pull the view away from
        // the chosen act.
        _autoFollow = false;
        _scrollPending = false;
        _revealActId = actId;
        _revealNonce++;
        _jumpTarget = actId;
    }

    private async Task ScrollToActAsync(int actId)
    {
        try
        {
            // The id is built by ActBlock.AnchorId from an int, so the script text holds no
            // caller-supplied string.
            await JS.InvokeVoidAsync("eval",
                $"document.getElementById('{ActBlock.AnchorId(actId)}')?.scrollIntoView({{ block: 'start' }})");
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            // Jumps are cosmetic — ignore pre-render or JS unavailability.
        }
    }

    private async Task ToggleAutoFollowAsync()
    {
        _autoFollow = !_autoFollow;
        // Turning follow back on catches up at once instead of waiting for the next message.
        if (_autoFollow) await ScrollToBottomAsync();
    }

    private async Task ScrollToBottomAsync()
    {
        try
        {
            await JS.InvokeVoidAsync("eval",
                "(() => { const a = document.querySelector('.cl-stream-anchor'); " +
                "if (a) { a.scrollIntoView({ block: 'end' }); return; } " +
                "const el = document.querySelector('.cl-stream-outer'); if (el) el.scrollTop = el.scrollHeight; })()");
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            // Scrolling is cosmetic — ignore pre-render or JS unavailability.
        }
    }
}
