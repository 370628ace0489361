using System.Collections.Generic;
using System.Globalization;
using BridaVan.DesignSystem.Components;
using BridaVan.Shared.Secrets;
using BridaVan.TestCenter.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BridaVan.TestCenter.Components.Editor;

/// <summary>
/// A live-preview Markdown editor hosted in JavaScript (<c>mdlive</c>), where
/// <c>/</c> opens a menu that inserts a procedure, a secret or a tool.
/// </summary>
/// <remarks>
/// Undo/redo go through the editor's own history.
///
/// <para>The slash menu is rendered here, in C#, through the design system's
/// <see cref="SuggestionList"/>/<see cref="SuggestionItem"/>/<see cref="SuggestionGroup"/>.
/// The editor only reports that <c>/</c> was typed, the query and where to place
/// the menu; keyboard handling and filtering are decided here.</para>
/// </remarks>
public class LiveMarkdownEditor : ComponentBase, IAsyncDisposable
{
    [Inject] private ISecretStore Secrets { get; set; } = null!;
    [Inject] private ProjectManager Project { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>The Markdown to show; <c>string.Empty</c> is a blank document.</summary>
    [Parameter, EditorRequired] public string Content { get; set; } = string.Empty;

    /// <summary>Fires with the whole document after it changed.</summary>
    [Parameter] public EventCallback<string> ContentChanged { get; set; }

    /// <summary>
    /// Whether to fill the page's <b>width</b> rather than a narrower column.
    /// </summary>
    [Parameter] public bool Wide { get; set; }

    /// <summary>Fires with the editor's <c>(canUndo, canRedo)</c> after a transaction.</summary>
    [Parameter] public EventCallback<(bool CanUndo, bool CanRedo)> HistoryChanged { get; set; }

    /// <summary>
    /// Where to put the page back once the document is first drawn, as a scroll
    /// offset in CSS pixels. <c>null</c> means <b>nowhere</b>.
    /// </summary>
    [Parameter] public double? ScrollTop { get; set; }

    /// <summary>Reports the page's scroll offset as it changes.</summary>
    [Parameter] public EventCallback<double> ScrollTopChanged { get; set; }

    /// <summary>
    /// What identifies the document being shown — <c>null</c> while it is being
    /// loaded.
    /// </summary>
    [Parameter] public string? ScrollKey { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bridavan-live-md-wrap flex-1 min-h-0 overflow-auto");
        builder.AddElementReferenceCapture(2, element => _scroller = element);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "bridavan-live-md md-preview " + (Wide ? "bridavan-live-md--wide" : ""));
        builder.AddAttribute(5, "spellcheck", "false");
        builder.AddElementReferenceCapture(6, element => _host = element);
        builder.CloseElement();
        builder.CloseElement();

        // The editor wrapper is always drawn; the backdrop and menu exist only while the menu is
        // open, and their sequence numbers come after the wrapper so the tree stays stable either
        // way.
        if (!_slashOpen) return;

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "bridavan-slash-backdrop");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseSlash));
        builder.CloseElement();

        builder.OpenComponent<SuggestionList>(10);
        builder.AddComponentParameter(11, "Class", "bridavan-slash");
        builder.AddComponentParameter(12, "style", SlashMenuPosition());
        builder.AddComponentParameter(13, "AriaLabel", "Insert");
        builder.AddComponentParameter(14, "Empty", _matches.Count == 0);
        builder.AddComponentParameter(15, "EmptyText", $"No match for “/{_slashQuery}”");
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(content =>
        {
            for (var i = 0; i < _matches.Count; i++)
            {
                var item = _matches[i];
                // A group heading is emitted whenever the kind changes from the previous item, so
                // headings appear once per kind only if items of the same kind sit next to each
                // other in the catalog order.
                if (i == 0 || _matches[i - 1].Kind != item.Kind)
                {
                    content.OpenComponent<SuggestionGroup>(17);
                    content.AddComponentParameter(18, "Label", GroupLabel(item.Kind));
                    content.CloseComponent();
                }
                content.OpenComponent<SuggestionItem>(19);
                content.AddComponentParameter(20, "Icon", item.Icon);
                content.AddComponentParameter(21, "Label", item.Label);
                content.AddComponentParameter(22, "MonoLabel", true);
                content.AddComponentParameter(23, "Note", item.Note);
                content.AddComponentParameter(24, "Active", i == _slashIndex);
                content.AddComponentParameter(25, "OnPick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(item, ApplyAsync)));
                content.CloseComponent();
            }
        }));
        builder.AddComponentReferenceCapture(26, menu => _slashMenu = (SuggestionList)menu);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync() =>
        await ReloadReferencesAsync();

    /// <remarks>
    /// A host that re-renders would otherwise re-push a <c>Content</c> the editor
    /// already holds. A different <c>ScrollKey</c> means <i>another document</i>,
    /// whose scroll is restored rather than inherited.
    /// </remarks>
    protected override async Task OnParametersSetAsync()
    {
        // Before the first render has set up the editor, parameter changes are ignored;
        // OnAfterRenderAsync pushes the current Content and ScrollKey itself.
        if (!_initialised) return; // The first edit needs a CodeMirror to land in.

        var fresh = !string.Equals(_scrollKey, ScrollKey, StringComparison.Ordinal);
        // Compared with the last text sent or received, not the previous parameter, so a host
        // echoing back the text the editor just reported triggers no setValue.
        var changed = !string.Equals(_lastPushed, Content, StringComparison.Ordinal);
        if (!fresh && !changed) return;

        _scrollKey = ScrollKey;
        if (changed)
        {
            _lastPushed = Content;
            // Scroll is restored after the new value is set, so the offset applies to the new
            // document's height rather than the old one's.
            await SafeJsAsync("mdlive.setValue", _host, Content ?? string.Empty);
        }
        await RestoreScrollAsync();
    }

    /// <remarks>
    /// Brings the highlighted slash item into view after a render that asked for
    /// it; the first render sets up the editor.
    /// </remarks>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs on every render that filtering or arrow keys flagged, before the firstRender check,
        // so it also applies after later renders.
        if (_revealSelected && _slashMenu is { } menu)
        {
            _revealSelected = false;
            await SafeJsAsync("mdlive.revealSlashItem", menu.Element);
        }
        if (!firstRender) return;

        _self = DotNetObjectReference.Create(this);
        // Recorded before init so an OnParametersSetAsync arriving mid-setup compares against the
        // text that is about to be pushed.
        _lastPushed = Content;
        _scrollKey = ScrollKey;
        await SafeJsAsync("mdlive.init", _host, _self);
        await SafeJsAsync("mdlive.setValue", _host, Content ?? string.Empty);

        // Scroll is only watched when someone listens; DisposeAsync calls unwatchScroll
        // regardless, which the swallowed-failure wrapper tolerates.
        if (ScrollTopChanged.HasDelegate) await SafeJsAsync("mdlive.watchScroll", _scroller, _self);
        await RestoreScrollAsync();
        // Set last, so parameter updates during the awaited setup calls are skipped rather than
        // pushed into a half-built editor.
        _initialised = true;
    }

    /// <remarks>
    /// A missing restore point is <i>no restore at all</i>, so the page opens at
    /// its top.
    /// </remarks>
    private Task RestoreScrollAsync() =>
        ScrollTop is { } scrollTop ? SafeJsAsync("mdlive.setScrollTop", _scroller, scrollTop) : Task.CompletedTask;

    private ElementReference _host;

    /// <remarks>
    /// The scrolling wrapper around the editor host.
    /// </remarks>
    private ElementReference _scroller;
    private DotNetObjectReference<LiveMarkdownEditor>? _self;
    private string? _lastPushed;
    private string? _scrollKey;
    private readonly LoopHandlers _loop = new();

    /// <summary>Every item the slash menu can offer.</summary>
    private IReadOnlyList<SlashItem> _all = [];

    /// <summary>The slash query typed since the <c>/</c>.</summary>
    private string _slashQuery = string.Empty;

    /// <summary>The items of <see cref="_all"/> that match <see cref="_slashQuery"/>.</summary>
    private List<SlashItem> _matches = [];

    /// <summary>
    /// Whether the editor has been set up — setting its document before then
    /// would have nothing to land in.
    /// </summary>
    private bool _initialised;

    /// <summary>The design-system menu of matching steps.</summary>
    private SuggestionList? _slashMenu;

    /// <summary>Whether the slash menu is open.</summary>
    private bool _slashOpen;

    /// <summary>Viewport CSS pixels: the menu's left edge, its top or its bottom edge.</summary>
    private double _slashX, _slashY;

    /// <summary>Whether the menu hangs above the caret rather than below.</summary>
    private bool _slashAbove;

    /// <summary>The highlighted step (index into <see cref="_matches"/>).</summary>
    private int _slashIndex;

    /// <summary>Whether the highlighted step is brought into view after this render.</summary>
    private bool _revealSelected;


    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <remarks>
    /// Reloads the slash catalog and pushes the reference labels to the editor.
    /// </remarks>
    private async Task ReloadReferencesAsync()
    {
        _all = await SlashCatalogResolver.ResolveAsync(Project.Current, Secrets);
        await PushRefsAsync();
    }

    private static string GroupLabel(SlashKind kind) => kind switch
    {
        SlashKind.Procedure => "Procedures",
        SlashKind.Secret => "Secrets",
        _ => "Tools",
    };

    private string[] LabelsOf(SlashKind kind) =>
        _all.Where(i => i.Kind == kind).Select(i => i.Label).ToArray();

    private Task PushRefsAsync() => SafeJsAsync("mdlive.setRefs", new
    {
        Procedures = LabelsOf(SlashKind.Procedure),
        Secrets = LabelsOf(SlashKind.Secret),
        Tools = LabelsOf(SlashKind.Tool),
    });

    [JSInvokable("OnTextChanged")]
    public async Task OnTextChangedAsync(string text)
    {
        // Recording the reported text makes the host's next Content equal to _lastPushed, so
        // OnParametersSetAsync does not write it back.
        _lastPushed = text; // So the echo of our own write-back does not boomerang.
        await ContentChanged.InvokeAsync(text);
    }

    [JSInvokable("OnHistoryChanged")]
    public Task OnHistoryChangedAsync(bool canUndo, bool canRedo) =>
        HistoryChanged.InvokeAsync((canUndo, canRedo));

    [JSInvokable("OnScrolled")]
    public Task OnScrolledAsync(double scrollTop) => ScrollTopChanged.InvokeAsync(scrollTop);

    /// <summary>Undoes the last edit in the editor.</summary>
    public Task UndoAsync() => SafeJsAsync("mdlive.undo", _host);
    public Task RedoAsync() => SafeJsAsync("mdlive.redo", _host);

    // === The slash menu ===

    [JSInvokable("OnSlashChanged")]
    public async Task OnSlashChangedAsync(bool open, string query, double x, double y, bool above)
    {
        // Only the closed-to-open transition reloads the catalog; later calls with open still true
        // just refilter on the new query.
        var opening = open && !_slashOpen;
        _slashOpen = open;
        _slashQuery = query ?? string.Empty;
        _slashX = x;
        _slashY = y;
        _slashAbove = above;
        // The first filter runs on the catalog already loaded, so the menu shows at once, and is
        // refined after the reload.
        if (open) Filter(keepSelection: false);
        StateHasChanged();

        if (!opening) return;

        // The project and the secret store are asked only now — on open, not per
        // keystroke — and the answer can arrive after `/` was deleted again, in
        // which case there is nothing to put on screen.
        await ReloadReferencesAsync();
        // The menu may have closed during the reload; rendering it again here would reopen nothing
        // but waste a render.
        if (!_slashOpen) return;

        // Keeps the highlight on the same item if it survives the reload; otherwise IndexOf gives
        // -1 and Math.Max puts it at 0.
        Filter(keepSelection: true);
        StateHasChanged();
    }

    /// <summary>Filters <see cref="_all"/> by <see cref="_slashQuery"/>, optionally keeping the cursor on the step it was on.</summary>
    /// <param name="keepSelection">
    /// Whether to stay on that step or start back at the top — <c>false</c> for a
    /// fresh <c>/</c>.
    /// </param>
    private void Filter(bool keepSelection)
    {
        // Guarded by the count because _slashIndex can point past a shorter previous match list.
        var previous = keepSelection && _slashIndex < _matches.Count ? _matches[_slashIndex] : null;
        _matches = _all.Where(Matches).ToList();
        _slashIndex = previous is null ? 0 : Math.Max(0, _matches.IndexOf(previous));
        _revealSelected = true; // Filtering renders again; carry the selection into view on that render.
    }

    /// <remarks>
    /// Inline style that places the menu at the caret, above or below it.
    /// </remarks>
    private string SlashMenuPosition()
    {
        // Invariant culture keeps the decimal point a dot, e.g. 12.5 stays "12.5px" rather than
        // "12,5px" under a comma culture.
        var atLeft = $"left:{_slashX.ToString(Invariant)}px";
        return _slashAbove
            ? $"{atLeft}; bottom:{_slashY.ToString(Invariant)}px"
            : $"{atLeft}; top:{_slashY.ToString(Invariant)}px";
    }

    /// <remarks>
    /// Matches the label anywhere, or the kind's name by its start, ignoring case.
    /// </remarks>
    private bool Matches(SlashItem item) =>
        item.Label.Contains(_slashQuery, StringComparison.OrdinalIgnoreCase)
        || item.Kind.ToString().StartsWith(_slashQuery, StringComparison.OrdinalIgnoreCase);

    [JSInvokable("OnSlashKey")]
    public async Task OnSlashKeyAsync(string key)
    {
        if (!_slashOpen) return;
        switch (key)
        {
            case "Escape": CloseSlash(); break;
            // Wraps around: with 3 matches, down from index 2 goes to 0, and up from 0 goes to 2
            // via (0 - 1 + 3) % 3.
            case "ArrowDown": _slashIndex = _matches.Count == 0 ? 0 : (_slashIndex + 1) % _matches.Count; _revealSelected = true; break;
            case "ArrowUp": _slashIndex = _matches.Count == 0 ? 0 : (_slashIndex - 1 + _matches.Count) % _matches.Count; _revealSelected = true; break;
            // With no matches, Enter and Tab fall through and only re-render, since the index
            // guard fails.
            case "Enter" or "Tab" when _slashIndex < _matches.Count:
                await ApplyAsync(_matches[_slashIndex]);
                // Returns without StateHasChanged; ApplyAsync has already closed the menu and the
                // editor's change will drive the next render.
                return;
        }
        StateHasChanged(); // The highlight moved with no query change to trigger a render.
    }

    /// <remarks>
    /// <c>kind</c> and <c>name</c> are read from the markup the editor produced,
    /// which there is no reason to trust; anything unrecognised goes nowhere
    /// rather than building a URI out of it.
    /// </remarks>
    [JSInvokable("OnRefClick")]
    public void OnRefClick(string kind, string name)
    {
        switch (kind)
        {
            case "secret": Nav.NavigateTo("/utils/secrets"); return;
            case "tool": Nav.NavigateTo("/utils"); return;
            // The name is escaped as a whole query value, so slashes or ampersands in it cannot
            // add path segments or parameters.
            case "procedure": Nav.NavigateTo($"/tests?open={Uri.EscapeDataString($"procedures/{name}.md")}"); return;
        }
    }

    private async Task ApplyAsync(SlashItem item)
    {
        // Closed before the JS call so the menu is gone even if the insertion fails and is
        // swallowed.
        _slashOpen = false;
        await SafeJsAsync("mdlive.applySlash", _host, item.Insert);
    }

    /// <summary>
    /// Inserts <paramref name="text"/> as a line at the caret. <c>false</c> when the
    /// editor could not be reached, in which case nothing was inserted.
    /// </summary>
    public async Task<bool> TryInsertLineAtCaretAsync(string text)
    {
        try
        {
            // Not routed through SafeJsAsync because the caller needs the editor's boolean result;
            // the same failures map to false.
            return await JS.InvokeAsync<bool>("mdlive.insertAt", _host, text);
        }
        catch (Exception e) when (e is JSException or JSDisconnectedException or ObjectDisposedException or TaskCanceledException)
        {
            return false;
        }
    }

    private void CloseSlash() => _slashOpen = false;

    /// <remarks>
    /// A JS call that fails because the editor or the circuit is gone is
    /// swallowed rather than thrown.
    /// </remarks>
    private async Task SafeJsAsync(string identifier, params object?[] args)
    {
        try { await JS.InvokeVoidAsync(identifier, args); }
        catch (Exception e) when (e is JSException or JSDisconnectedException or ObjectDisposedException or TaskCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // The editor is torn down before the .NET reference is disposed, so it cannot call back
        // into a disposed object.
        await SafeJsAsync("mdlive.destroy", _host);
        await SafeJsAsync("mdlive.unwatchScroll", _scroller);
        _self?.Dispose();
    }
}
