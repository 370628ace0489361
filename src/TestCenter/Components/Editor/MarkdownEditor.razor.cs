using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components.Editor;

/// <summary>
/// Shows exactly one child editor at a time, chosen by ShowSource, and passes the caller's content,
/// scroll and history wiring through to it. ShowSource, not which reference field happens to be
/// set, decides where undo, redo and inserts go.
/// </summary>
public class MarkdownEditor : ComponentBase
{
    [Parameter, EditorRequired] public string Content { get; set; } = string.Empty;

    [Parameter] public EventCallback<string> ContentChanged { get; set; }

    /// <summary>
    /// Two-way scroll wiring, forwarded to whichever child editor is showing, so
    /// callers that restore a scroll position don't have to know which mode is
    /// shown. <see cref="ScrollTop"/> is the position to restore,
    /// <see cref="ScrollTopChanged"/> reports each scroll back, and
    /// <see cref="ScrollKey"/> identifies the open document.
    /// </summary>
    [Parameter] public double? ScrollTop { get; set; }

    [Parameter] public EventCallback<double> ScrollTopChanged { get; set; }

    [Parameter] public string? ScrollKey { get; set; }

    /// <summary>
    /// Set by the reference captures in BuildRenderTree, never by a parameter.
    /// </summary>
    private LiveMarkdownEditor? _live;
    private TextWithGutter? _source;

    /// <summary>
    /// False (the default) → the live WYSIWYG markdown editor. True → the
    /// raw-source line editor.
    /// </summary>
    [Parameter] public bool ShowSource { get; set; }

    /// <summary>
    /// Lets a host widen the live document to match the source's full-width
    /// layout when the two are toggled. Has no effect in source mode.
    /// </summary>
    [Parameter] public bool Wide { get; set; }

    /// <summary>
    /// Fires with <c>(CanUndo, CanRedo)</c> whenever the live editor's edit
    /// history changes, so the parent can repaint its Undo/Redo button states.
    /// </summary>
    [Parameter] public EventCallback<(bool CanUndo, bool CanRedo)> HistoryChanged { get; set; }

    /// <summary>
    /// Undoes the last editing operation, routing to the live editor.
    /// A no-op in source mode or when no editor is attached.
    /// </summary>
    public Task UndoAsync() => ShowSource ? Task.CompletedTask : _live?.UndoAsync() ?? Task.CompletedTask;

    /// <summary>Redoes the last undone editing operation.</summary>
    public Task RedoAsync() => ShowSource ? Task.CompletedTask : _live?.RedoAsync() ?? Task.CompletedTask;

    /// <summary>
    /// Inserts <paramref name="text"/> as a line at the caret of the active
    /// child editor. Resolves to <c>false</c> when no editor is attached.
    /// </summary>
    public Task<bool> TryInsertLineAtCaretAsync(string? text) =>
        ShowSource
            ? _source?.TryInsertLineAtCaretAsync(text) ?? Task.FromResult(false)
            : _live?.TryInsertLineAtCaretAsync(text) ?? Task.FromResult(false);

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "flex flex-col flex-1 min-h-0 bg-background");
        // The two branches use separate sequence numbers, so toggling ShowSource removes one child
        // and builds the other fresh. The new one starts from the current Content, ScrollTop and
        // ScrollKey.
        if (ShowSource)
        {
            __builder.OpenComponent<global::BridaVan.TestCenter.Components.Editor.TextWithGutter>(2);
            __builder.AddComponentParameter(3, "Content", Content);
            __builder.AddComponentParameter(4, "ContentChanged", EventCallback.Factory.Create<string>(this, ContentChanged));
            __builder.AddComponentParameter(5, "ScrollTop", (object?)ScrollTop);
            __builder.AddComponentParameter(6, "ScrollTopChanged", EventCallback.Factory.Create<double>(this, ScrollTopChanged));
            __builder.AddComponentParameter(7, "ScrollKey", (object?)ScrollKey);
            // The reference is captured only after this child renders, so until then the field is
            // null and the public methods fall back to a no-op or false.
            __builder.AddComponentReferenceCapture(8, (__value) => {
                _source = (TextWithGutter)__value;
            }
            );
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenComponent<global::BridaVan.TestCenter.Components.Editor.LiveMarkdownEditor>(9);
            __builder.AddComponentParameter(10, "Content", Content);
            __builder.AddComponentParameter(11, "ContentChanged", EventCallback.Factory.Create<string>(this, ContentChanged));
            __builder.AddComponentParameter(12, "Wide", Wide);
            // Only the live editor reports history; in source mode HistoryChanged never fires and
            // undo and redo do nothing.
            __builder.AddComponentParameter(13, "HistoryChanged", EventCallback.Factory.Create<(bool, bool)>(this, HistoryChanged));
            __builder.AddComponentParameter(14, "ScrollTop", (object?)ScrollTop);
            __builder.AddComponentParameter(15, "ScrollTopChanged", EventCallback.Factory.Create<double>(this, ScrollTopChanged));
            __builder.AddComponentParameter(16, "ScrollKey", (object?)ScrollKey);
            __builder.AddComponentReferenceCapture(17, (__value) => {
                _live = (LiveMarkdownEditor)__value;
            }
            );
            __builder.CloseComponent();
        }
        __builder.CloseElement();
    }
}
