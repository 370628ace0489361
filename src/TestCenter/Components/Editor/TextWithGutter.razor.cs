using BridaVan.TestCenter;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BridaVan.TestCenter.Components.Editor;

/// <summary>
/// Single-text-body editor with a line-number gutter and synchronized scroll. Emits the full text to
/// <see cref="ContentChanged"/> on every keystroke (the host owns the source of truth). When
/// <see cref="ScrollTop"/> / <see cref="ScrollKey"/> are supplied (per-tab memory) the host can restore
/// the scroll position after switching between open files.
/// </summary>
public partial class TextWithGutter : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>Current text to display; defaults to empty when not supplied.</summary>
    [Parameter, EditorRequired] public string Content { get; set; } = string.Empty;

    /// <summary>Fires with the new full text on every keystroke.</summary>
    [Parameter] public EventCallback<string> ContentChanged { get; set; }

    /// <summary>CSS classes for the row wrapper's background; replaces the default <c>bg-background</c>
    /// when supplied (e.g. <c>"bg-secondary/40"</c>).</summary>
    [Parameter] public string? WrapperClass { get; set; }

    /// <summary>Body scroll position to restore after the host switches view (per tab). Paired with <see cref="ScrollKey"/>.</summary>
    [Parameter] public double? ScrollTop { get; set; }

    /// <summary>Fired with the body's scroll position (<see cref="ScrollTop"/>); the host stores it per tab.</summary>
    [Parameter] public EventCallback<double> ScrollTopChanged { get; set; }

    /// <summary>Identity of the displayed content (e.g. the file path). When it changes, the supplied
    /// <see cref="ScrollTop"/> is restored.</summary>
    [Parameter] public string? ScrollKey { get; set; }

    /// <summary>
    /// Counts newlines plus one, so "a\nb" gives 2 and "a\n" gives 2, matching the empty last line
    /// the textarea shows. Empty text still gets one gutter row.
    /// </summary>
    private int LineCount => Math.Max(1, Content.Count(c => c == '\n') + 1);
    private ElementReference _gutterRef;
    private ElementReference _editorRef;
    private DotNetObjectReference<TextWithGutter>? _self;
    private string? _lastPushed;
    private string? _scrollKey;
    private bool _restorePending;

    protected override void OnParametersSet()
    {
        // Only a genuine host-side content change (different scroll key, or different text than the
        // textarea currently shows) arms a restore. Round-tripping our own keystroke back here must not,
        // or the scroll would snap on every character.
        if (string.Equals(_scrollKey, ScrollKey, StringComparison.Ordinal)
            && string.Equals(_lastPushed, Content, StringComparison.Ordinal))
            return;
        // Remembering both values means the next parameter pass with the same key and text is a
        // no-op.
        _scrollKey = ScrollKey;
        _lastPushed = Content;
        // The restore waits for OnAfterRenderAsync so the textarea already holds the new text when
        // scrollTop is applied.
        _restorePending = true;
    }

    private Task HandleInputAsync(string? value)
    {
        _lastPushed = value ?? string.Empty; // the textarea already shows it — don't fight the caret
        return ContentChanged.InvokeAsync(value ?? string.Empty);
    }

    /// <summary>Insert <paramref name="text"/> on its own line at the editor's caret. Returns <c>false</c>
    /// when the JS call yields nothing or fails.</summary>
    public async Task<bool> TryInsertLineAtCaretAsync(string text)
    {
        try
        {
            var next = await JS.InvokeAsync<string?>("mdlive.textareaInsertLine", _editorRef, text);
            if (next is null) return false;
            _lastPushed = next; // already rendered by the JS call — no restore round-trip
            await ContentChanged.InvokeAsync(next);
            return true;
        }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException)
        {
            // Failure leaves Content and _lastPushed untouched; the host sees no change.
            return false;
        }
    }

    /// <summary>
    /// The gutter is overflow-hidden and cannot scroll on its own, so every body scroll must be
    /// copied across.
    /// </summary>
    private Task SyncScrollAsync() => SafeJsAsync("taskSearch.syncScrollTop", _editorRef, _gutterRef);

    /// <summary>Called by the JS <c>watchScroll</c> — forwards the scroll position to the host.</summary>
    [JSInvokable("OnScrolled")]
    public Task OnScrolledAsync(double scrollTop) => ScrollTopChanged.InvokeAsync(scrollTop);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Created once and disposed in DisposeAsync; JS holds it for the OnScrolled callback.
            _self = DotNetObjectReference.Create(this);
            await SafeJsAsync("taskSearch.installTabHandler", _editorRef);
            // Scroll watching is installed only when the host listens, and only on first render; a
            // handler added later is never wired.
            if (ScrollTopChanged.HasDelegate)
                await SafeJsAsync("mdlive.watchScroll", _editorRef, _self);
        }

        // The pending flag is cleared even when ScrollTop is null, so a later render won't apply
        // an older value.
        if (!_restorePending) return;
        _restorePending = false;
        if (ScrollTop is { } top)
            await SafeJsAsync("mdlive.setScrollTop", _editorRef, top);
    }

    private async Task SafeJsAsync(string identifier, params object?[]? args)
    {
        try { await JS.InvokeVoidAsync(identifier, args); }
        catch (Exception ex) when (ex is JSException or JSDisconnectedException) { /* JS still loading / torn down */ }
    }

    public async ValueTask DisposeAsync()
    {
        // Unwatching comes before disposing _self so JS stops calling back into a released
        // reference.
        await SafeJsAsync("mdlive.unwatchScroll", _editorRef);
        _self?.Dispose();
    }
}
