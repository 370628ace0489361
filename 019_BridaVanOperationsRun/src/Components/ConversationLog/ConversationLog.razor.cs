using BridaVan.Operations.Run.Components.Runs;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Models;
using BridaVan.Operations.Run.Services;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Shared;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using ConversationHeadline = BridaVan.Operations.Run.Components.Runs.ConversationHeadline;

namespace BridaVan.Operations.Run.Components.ConversationLog;

public partial class ConversationLog : IDisposable
{
    /// <summary>
    /// Regrouping is gated on reference identity, so a caller must pass a new list when the
    /// contents change; appending to the same list in place is never regrouped.
    /// </summary>
    [Parameter]
    public IReadOnlyList<ConversationMessage> Messages { get; set; } = Array.Empty<ConversationMessage>();

    [Parameter]
    public ConversationHeadline Headline { get; set; } = ConversationHeadline.None;

    /// <summary>The Act to highlight as active.</summary>
    [Parameter]
    public int? ActiveActId { get; set; }

    /// <summary>
    ///     True while a run is in progress. Enables the autofollow toggle so the view auto-scrolls to the newest Act;
    ///     once the run ends the toggle is hidden so users can freely inspect the log.
    /// </summary>
    [Parameter]
    public bool IsRunning { get; set; }

    /// <summary>
    ///     The same Act the row timelines map to — <see cref="ActiveActId" /> while running, otherwise
    ///     derived from the log.
    /// </summary>
    private int? EffectiveActiveActId => ActiveActResolver.Resolve(_acts, ActiveActId, IsRunning);

    /// <summary>Project root for compile-error source rings; null hides the source panel.</summary>
    [Parameter]
    public string? ProjectRoot { get; set; }

    /// <summary>
    ///     Stop callback. When unset no stop button renders — the chat surface uses this to opt out entirely
    ///     (a chat run has no persisted result and therefore can't be cancelled cleanly).
    /// </summary>
    [Parameter]
    public EventCallback OnStop { get; set; }

    /// <summary>True while a Stop has been clicked but not yet echoed in the log — renders the button as "Canceling…".</summary>
    [Parameter]
    public bool StopPending { get; set; }

    /// <summary>Shown when there are no Acts yet.</summary>
    [Parameter]
    public string? EmptyMessage { get; set; }

    /// <summary>
    /// Fires every second while ticking, so elapsed clocks lag by at most one second.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);

    #region state

    /// <summary>
    /// Pre-run Acts are already filtered out here; tile building and the active-Act resolution both
    /// read this list.
    /// </summary>
    private List<GroupedAct> _acts = [];
    private IReadOnlyList<TestTile> _tiles = [];

    /// <summary>Last <see cref="Messages" /> snapshot grouped, so a rebuilt-but-equal list doesn't regroup.</summary>
    private IReadOnlyList<ConversationMessage>? _lastInput;

    private bool _autoFollow = true;

    /// <summary>The Act a jump is currently revealing, and how many times that reveal action has fired.</summary>
    private int? _revealActId;

    /// <summary>
    /// Only the Act matching _revealActId receives this value and every other Act gets 0, so each
    /// increment changes one ActBlock's parameter even on a repeated jump to the same Act.
    /// </summary>
    private int _revealNonce;

    /// <summary>Set by <see cref="JumpTo" /> so the follow-up scroll happens after the reveal re-renders.</summary>
    private int? _jumpTarget;
    /// <summary>
    /// Updated on every regroup, scrolling or not, so growth is always measured against the
    /// previous grouped snapshot.
    /// </summary>
    private int _lastMessageCount;
    private Timer? _tick;
    private bool _scrollPending;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    #endregion

    protected override void OnParametersSet()
    {
        // Runs before the reference check, so ticking starts or stops even when the messages are
        // unchanged.
        SyncTick();
        RegroupIfChanged();
        // Must follow the regroup because it reads _acts, and EffectiveActiveActId is resolved
        // from _acts as well. It is rebuilt on every parameter set, even when grouping was
        // skipped.
        _tiles = TestTiles.Build(Headline.PlannedTests, _acts, EffectiveActiveActId, Headline.PlannedOutcomes);
    }

    private void RegroupIfChanged()
    {
        // ReferenceEquals gate: a flush tick rebuilds the messages list (a new reference) and must regroup,
        // while unrelated re-render triggers (the tiles-elapsed cadence) must not. Filtering harness output
        // before Act allocation keeps that cadence from showing up as row/chevron/spinner GC churn.
        if (ReferenceEquals(_lastInput, Messages))
        {
            return;
        }

        _lastInput = Messages;
        _acts = ConversationGrouping.Group(Messages)
            .CoalesceFlows()
            .Where(a => !a.IsPreRun)
            .ToList();

        // New content scrolls the view only while autofollow is on and something actually arrived or an Act
        // is live. Autofollow needs a running Act and the toggle is only shown then, so turning it off mid-run
        // never snaps back.
        if (_autoFollow && (Messages.Count > _lastMessageCount || EffectiveActiveActId.HasValue))
        {
            _scrollPending = true;
        }

        _lastMessageCount = Messages.Count;
    }

    /// <summary>
    ///     Runs a 1 Hz re-render while the run is live, so the headline's elapsed clocks (and the "currently
    ///     executing" row's) stay current — the header only changes in the instants a DB catch-up Act lands,
    ///     otherwise it would sit frozen mid-run.
    /// </summary>
    private void SyncTick()
    {
        if (Headline.IsTicking)
        {
            // ??= keeps one timer across parameter sets. The callback runs off the renderer's
            // thread, so it goes through InvokeAsync.
            _tick ??= new Timer(_ => InvokeAsync(StateHasChanged), null, TickInterval, TickInterval);
            return;
        }

        // Drops the timer once ticking ends; a later ticking headline creates a fresh one.
        _tick?.Dispose();
        _tick = null;
    }

    public void Dispose()
    {
        // Stops the timer so it cannot request a render after the component is gone.
        _tick?.Dispose();
        _tick = null;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // A jump takes precedence: we scroll to the jumped-to Act, not the tail.
        if (_jumpTarget is { } target)
        {
            // Cleared before the await, so a render that completes during the scroll doesn't
            // repeat it.
            _jumpTarget = null;
            await ScrollToActAsync(target);
            return;
        }

        if (!_scrollPending)
        {
            return;
        }

        // Cleared before the await for the same reason as the jump target.
        _scrollPending = false;
        await ScrollToBottomAsync();
    }

    /// <summary>Toolbar tile-jump: highlight the tile's Act, pause autofollow, and scroll to it once rendered.</summary>
    private void JumpTo(TestTile tile)
    {
        if (tile.ActId is not { } actId)
        {
            return; // Untracked — no Act to land on.
        }

        // Autofollow stays off after a jump until the user turns it back on.
        _autoFollow = false;
        _scrollPending = false; // Don't let a pending tail-scroll fight the jump.

        // Reveal the target even if collapsed (a jump onto an Act whose flow is collapsed re-expands it), and
        // bump the nonce so the target re-expands once even if the user collapsed it since it last rendered.
        _revealActId = actId;
        _revealNonce++;

        // JumpTo only records the target. The event triggers a render, and OnAfterRenderAsync
        // scrolls once the revealed Act exists in the DOM.
        _jumpTarget = actId;
    }

    /// <summary>Scrolls the Act with the given id into view — <see cref="JumpTo" />'s target.</summary>
    private async Task ScrollToActAsync(int actId)
    {
        try
        {
            // The optional chaining makes a missing element a no-op rather than a script error.
            await JS.InvokeVoidAsync(
                "eval",
                $"document.getElementById('{ActBlock.AnchorId(actId)}')?.scrollIntoView({{ block: 'start' }})");
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // Non-interactive render (no JSInterop) or disposed circuit: the log still renders, the scroll is skipped.
        }
    }

    private async Task ToggleAutoFollowAsync()
    {
        // Turning autofollow on jumps to the tail at once, without waiting for new messages.
        // Turning it off leaves the scroll position alone.
        _autoFollow = !_autoFollow;
        if (_autoFollow)
        {
            await ScrollToBottomAsync();
        }
    }

    private async Task ScrollToBottomAsync()
    {
        try
        {
            // Prefer the trailing sentinel — driving it into view is the direct way to put the stream's true
            // end on screen. Fall back to pinning the scroll container to its scrollHeight in case the sentinel
            // is gone (all Acts filtered out) or the layout changed shape this render.
            await JS.InvokeVoidAsync(
                "eval",
                "(() => { const a = document.querySelector('.cl-stream-anchor'); " +
                "if (a) { a.scrollIntoView({ block: 'end' }); return; } " +
                "const el = document.querySelector('.cl-stream-outer'); if (el) el.scrollTop = el.scrollHeight; })()");
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // Same as above: silently drop the scroll, the log still renders.
        }
    }
}
