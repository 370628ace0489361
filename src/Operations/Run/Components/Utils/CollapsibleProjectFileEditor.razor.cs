using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BridaVan.TestCenter.Components.Editor;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using File = BridaVan.TestCenter.Domain.File;

namespace BridaVan.Operations.Run.Components.Utils;

/// <summary>
/// A collapsible editor backed by a file at a fixed path under the current project -
/// closed by default until the user expands and content is only loaded then. The editor
/// offers a source/rendered toggle, and a missing file can be created with a default
/// scaffold. Every read and write targets the current project at the time it happens:
/// switching projects drops the loaded content and, if the editor is open, reloads it
/// from the new project instead of carrying the old path into the new one.
/// </summary>
public class CollapsibleProjectFileEditor : ComponentBase, IDisposable {
    [Inject]
    private ToastService Toast { get; set; } = null!;

    [Inject]
    private ProjectManager Project { get; set; } = null!;

    [Parameter, EditorRequired] public string Title { get; set; } = "";
    [Parameter, EditorRequired] public string RelativePath { get; set; } = "";
    [Parameter, EditorRequired] public string Description { get; set; } = "";
    [Parameter, EditorRequired] public string DefaultContent { get; set; } = "";

    private bool _open;
    private string? _content;
    private bool _source;

    /// <summary>
    /// The per-keystroke save debounce: <see cref="HandleChanged"/> cancels the
    /// pending delay and starts over on every edit, so the file is written once
    /// typing stops instead of once per keystroke.
    /// </summary>
    private CancellationTokenSource? _pendingSave;

    /// <summary>
    /// The latest edit not yet written, kept so it can still be written when the component is removed.
    /// </summary>
    private (File File, string Content)? _unsaved;

    /// <summary>
    /// With 300 ms, typing "abc" within a few hundred milliseconds writes only "abc", 300 ms after
    /// the last key.
    /// </summary>
    private const int SaveDebounceMs = 300;

    private static readonly string[] SkeletonWidths = ["60%", "85%", "70%"];

    /// <summary>
    /// Resolved on every access rather than cached, so each read, write and render sees the project
    /// that is current at that moment; null when there is no project or the path does not resolve
    /// to a file.
    /// </summary>
    private File? File => ((Folder?)Project.Current)?.Find(RelativePath) as File;

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "border-y border-border");
        builder.OpenComponent<Disclosure>(2);
        builder.AddComponentParameter(3, "Flush", true);
        builder.AddComponentParameter(4, "AriaLabel", Title);
        builder.AddComponentParameter(5, "Open", _open);
        builder.AddComponentParameter(6, "OpenChanged", EventCallback.Factory.Create<bool>(this, SetOpenAsync));
        builder.AddAttribute(7, "LabelContent", (RenderFragment)RenderLabel);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderLabel(RenderTreeBuilder builder) {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "font-semibold");
        builder.AddContent(2, Title);
        builder.CloseElement();
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "text-xs font-mono font-normal text-muted-foreground ml-auto");
        builder.AddContent(5, RelativePath);
        builder.CloseElement();
    }

    private void RenderBody(RenderTreeBuilder builder) {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "border-t");
        builder.OpenElement(2, "p");
        builder.AddAttribute(3, "class", "px-4 pt-3 text-sm text-muted-foreground");
        builder.AddContent(4, Description);
        builder.CloseElement();

        var file = File;
        if (file is null) {
            RenderCreatePrompt(builder);
        }
        else {
            RenderEditor(builder, file);
        }

        builder.CloseElement();
    }

    private void RenderCreatePrompt(RenderTreeBuilder builder) {
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "flex flex-col items-center justify-center p-8 text-center");
        builder.OpenComponent<BbButton>(12);
        builder.AddComponentParameter(13, "Variant", ButtonVariant.Default);
        builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(content => {
            content.OpenComponent<LucideIcon>(0);
            content.AddComponentParameter(1, "Name", "file-plus-2");
            content.AddComponentParameter(2, "Size", 14);
            content.AddComponentParameter(3, "Class", "mr-2");
            content.CloseComponent();
            content.AddContent(4, "Create ");
            content.OpenElement(5, "span");
            content.AddAttribute(6, "class", "font-mono ml-1");
            content.AddContent(7, RelativePath);
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderEditor(RenderTreeBuilder builder, File file) {
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "px-4 py-2 flex items-center");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "ml-auto");
        builder.OpenComponent<EditorModeToggle>(24);
        builder.AddComponentParameter(25, "Source", _source);
        builder.AddComponentParameter(26, "SourceChanged", EventCallback.Factory.Create<bool>(this, s => { _source = s; }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "min-h-[24rem] flex flex-col");
        // Null content means not yet loaded, so a skeleton stands in for the editor until
        // LoadAsync fills it.
        if (_content is null) {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "px-4 py-6 flex flex-col gap-2");
            builder.AddAttribute(31, "aria-busy", "true");
            builder.AddAttribute(32, "aria-label", "Loading the file");
            // The sequence number stays the same on each pass; in a loop the number marks a code
            // location, not a unique element.
            foreach (var width in SkeletonWidths) {
                builder.OpenComponent<BbSkeleton>(33);
                builder.AddComponentParameter(34, "Width", width);
                builder.AddComponentParameter(35, "Height", "1rem");
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        else {
            builder.OpenComponent<MarkdownEditor>(36);
            builder.AddComponentParameter(37, "Content", _content);
            // The file is captured when this render happens, so a pending save targets the file
            // the edit was made in.
            builder.AddComponentParameter(38, "ContentChanged", EventCallback.Factory.Create<string>(this, c => HandleChanged(file, c)));
            builder.AddComponentParameter(39, "ShowSource", _source);
            builder.AddComponentParameter(40, "Wide", true);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Unsubscribed in Dispose; otherwise the service would keep this component alive after
    /// removal.
    /// </summary>
    protected override void OnInitialized() => Project.Changed += OnProjectSwitched;

    // Project.Changed may fire off Blazor's dispatcher, so re-enter it before
    // touching component state.
    private void OnProjectSwitched() => InvokeAsync(async () => {
        // Cleared before loading because LoadAsync keeps any non-null content; without this the
        // old project's text would stay on screen.
        _content = null;
        if (_open) {
            await LoadAsync();
        }
        StateHasChanged();
    });

    /// <summary>
    /// Closing only hides the body; the content stays loaded for the next open.
    /// </summary>
    private async Task SetOpenAsync(bool open) {
        _open = open;
        if (_open) {
            await LoadAsync();
        }
    }

    private async Task LoadAsync() {
        var file = File;
        if (file is null) {
            _content = null;
            return;
        }
        try {
            // ??= keeps already loaded content, including unsaved edits held in _content, so
            // reopening the disclosure does not re-read the file; only a project switch or a
            // create clears it first.
            _content ??= await file.ReadTextAsync();
        }
        catch (ProjectOperationException e) {
            // A failed read leaves _content null, so the skeleton stays until the editor is
            // reopened or the project changes.
            Toast.Error(e.Message, $"Couldn't read {RelativePath}");
        }
    }

    private async Task CreateAsync() {
        var project = Project.Current;
        if (project is null) {
            return;
        }
        try {
            // The file is always created by its file name inside "utils", whatever folders
            // RelativePath names.
            var dir = project.Find("utils") as Folder ?? await project.CreateFolderAsync("utils");
            await dir.CreateFileAsync(Path.GetFileName(RelativePath), DefaultContent);
            // Reset so the following load reads the newly created file instead of keeping any
            // earlier content.
            _content = null;
            await LoadAsync();
        }
        catch (ProjectOperationException e) {
            Toast.Error(e.Message, $"Couldn't create {RelativePath}");
        }
    }

    private void HandleChanged(File file, string content) {
        _content = content;
        _unsaved = (file, content);
        // Cancel before Dispose: the previous delay has to see its cancellation and skip its
        // write, so only the latest snapshot is saved.
        _pendingSave?.Cancel();
        _pendingSave?.Dispose();
        _pendingSave = new();
        // Not awaited, so the edit returns at once; failures surface as toasts inside
        // SaveAfterDelayAsync.
        SaveAfterDelayAsync(file, content, _pendingSave.Token);
    }

    private async Task SaveAfterDelayAsync(File file, string content, CancellationToken cancellationToken) {
        try {
            await Task.Delay(SaveDebounceMs, cancellationToken);
        }
        catch (TaskCanceledException) {
            // A newer edit superseded this snapshot.
            return;
        }
        try {
            await file.WriteTextAsync(content, cancellationToken);
            if (!cancellationToken.IsCancellationRequested) {
                _unsaved = null;
            }
        }
        catch (TaskCanceledException) {
            // Caught rather than filtered on cancellationToken so the timing never
            // matters to whether the swallow happens: a cancel that lands while the
            // write is in flight surfaces as TaskCanceledException either way, and the
            // superseding edit saves the newer content.
        }
        catch (ProjectOperationException e) {
            Toast.Error(e.Message, $"Couldn't save {RelativePath}");
        }
    }

    public void Dispose() {
        Project.Changed -= OnProjectSwitched;
        try {
            _pendingSave?.Cancel();
            _pendingSave?.Dispose();
        }
        catch (ObjectDisposedException) {
            // Already disposed: nothing to cancel.
        }
        if (_unsaved is { } unsaved) {
            _ = unsaved.File.WriteTextAsync(unsaved.Content, CancellationToken.None);
        }
    }
}
