using System.IO;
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
/// A collapsible card that edits a project file, such as <c>utils/commands.md</c> or
/// <c>utils/helper_functions.md</c>. A <see cref="MarkdownEditor"/> writes the file back through
/// the opened project, and a create-from-template action shows while the file is missing.
/// </summary>
public class CollapsibleProjectFileEditor : ComponentBase, IDisposable
{
    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private ProjectManager Project { get; set; } = default!;

    /// <summary>The card heading, e.g. "Command definitions". Required.</summary>
    [Parameter, EditorRequired] public string Title { get; set; } = "";

    /// <summary>The file's project-relative path, e.g. "utils/commands.md". Required.</summary>
    [Parameter, EditorRequired] public string RelativePath { get; set; } = "";

    /// <summary>One-sentence purpose shown above the editor. Required.</summary>
    [Parameter, EditorRequired] public string Description { get; set; } = "";

    /// <summary>The content the create action writes when the file is missing. Required.</summary>
    [Parameter, EditorRequired] public string DefaultContent { get; set; } = "";

    private bool _open;
    private string? _content;
    private bool _source;
    private CancellationTokenSource? _pendingSave;
    private const int SaveDebounceMs = 300;

    /// <summary>
    /// Looked up afresh on every access, so after a project switch or a create it reflects the
    /// current project and not a cached file.
    /// </summary>
    private File? File => Project.Current?.Find(RelativePath) as File;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "rounded-lg border bg-card");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "w-full flex items-center gap-2 px-4 py-3 text-left");
        builder.AddAttribute(5, "aria-expanded", _open ? "true" : "false");
        builder.AddAttribute(6, "aria-label", Title);
        // The toggle handler loads the file when opening; the EventCallback re-renders afterwards,
        // so the loaded content appears without an explicit StateHasChanged.
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAsync));
        builder.OpenComponent<LucideIcon>(8);
        builder.AddComponentParameter(9, "Name", _open ? "chevron-down" : "chevron-right");
        builder.AddComponentParameter(10, "Size", 14);
        builder.AddComponentParameter(11, "Class", "text-muted-foreground");
        builder.CloseComponent();
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "text-sm font-semibold");
        builder.AddContent(15, Title);
        builder.CloseElement();
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "text-xs font-mono text-muted-foreground ml-auto");
        builder.AddContent(19, RelativePath);
        builder.CloseElement();
        builder.CloseElement();

        if (_open)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "border-t");
            builder.OpenElement(22, "p");
            builder.AddAttribute(23, "class", "px-4 pt-3 text-sm text-muted-foreground");
            builder.AddContent(24, Description);
            builder.CloseElement();

            // Read once so the missing-file branch and the editor's change handler agree on the
            // same file for this render.
            var file = File;
            if (file is null)
            {
                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "flex flex-col items-center justify-center p-8 text-center");
                builder.OpenComponent<BbButton>(27);
                builder.AddComponentParameter(28, "Variant", ButtonVariant.Default);
                builder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateAsync));
                builder.AddAttribute(30, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenComponent<LucideIcon>(31);
                    content.AddComponentParameter(32, "Name", "file-plus-2");
                    content.AddComponentParameter(33, "Size", 14);
                    content.AddComponentParameter(34, "Class", "mr-2");
                    content.CloseComponent();
                    content.AddContent(35, "Create ");
                    content.OpenElement(36, "span");
                    content.AddAttribute(37, "class", "font-mono ml-1");
                    content.AddContent(38, RelativePath);
                    content.CloseElement();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "px-4 py-2 flex items-center");
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "ml-auto");
                builder.OpenComponent<EditorModeToggle>(43);
                builder.AddComponentParameter(44, "Source", _source);
                builder.AddComponentParameter(45, "SourceChanged", EventCallback.Factory.Create<bool>(this, (bool s) =>
                {
                    _source = s;
                }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "min-h-[24rem] flex flex-col");
                // A null _content while the file exists means the read is pending or failed; the
                // editor is not mounted with empty text, which a save could write back over the
                // file.
                if (_content is null)
                {
                    builder.AddMarkupContent(49, "<div class=\"px-4 py-10 text-center text-sm text-muted-foreground\">Loading…</div>");
                }
                else
                {
                    builder.OpenComponent<MarkdownEditor>(50);
                    builder.AddComponentParameter(51, "Content", _content);
                    builder.AddComponentParameter(52, "ContentChanged", EventCallback.Factory.Create<string>(this, (string c) =>
                    {
                        // The captured file is the one rendered; after a project switch a pending
                        // save still targets that file, not the new project's.
                        HandleChanged(file, c);
                    }));
                    builder.AddComponentParameter(53, "ShowSource", _source);
                    builder.AddComponentParameter(54, "Wide", true);
                    builder.CloseComponent();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        ((IProjectScope)Project).Changed += OnProjectSwitched;
    }

    // A different project's file may sit at the same relative path, so the in-memory content
    // is stale the moment the studio switches. Reloading on project change keeps the card
    // correct without a full component remount.
    private void OnProjectSwitched()
    {
        InvokeAsync(async () =>
        {
            // Cleared unconditionally because LoadAsync only reads when _content is null; a closed
            // card will then reload on its next open.
            _content = null;
            if (_open)
            {
                await LoadAsync();
            }
            // Needed here because this runs from a project event, not a UI callback, so nothing
            // else schedules a render.
            StateHasChanged();
        });
    }

    private async Task ToggleAsync()
    {
        _open = !_open;
        if (_open)
        {
            await LoadAsync();
        }
    }

    private async Task LoadAsync()
    {
        var file = File;
        if (file is null)
        {
            _content = null;
            return;
        }
        try
        {
            // The ??= keeps edits already in memory when the card is closed and reopened; only a
            // cleared _content triggers a read from disk.
            _content ??= await file.ReadTextAsync();
        }
        catch (ProjectOperationException ex)
        {
            // On a read error _content stays null, so the card keeps showing "Loading…" until a
            // reopen or project switch retries.
            Toast.Error(ex.Message, "Couldn't read " + RelativePath);
        }
    }

    /// <summary>
    /// Creates <see cref="RelativePath"/> under <c>utils/</c> from <see cref="DefaultContent"/>,
    /// creating the folder first when a project hasn't got one yet, then reloads so the card shows
    /// the new file in its editor.
    /// </summary>
    private async Task CreateAsync()
    {
        var project = Project.Current;
        if (project is null)
        {
            // With no project open the create action does nothing and shows no error.
            return;
        }
        try
        {
            // Only the file name of RelativePath is used, so the file always lands directly under
            // utils/ whatever folders the path names.
            var utils = project.Find("utils") as Folder ?? await project.CreateFolderAsync("utils");
            await utils.CreateFileAsync(Path.GetFileName(RelativePath), DefaultContent);
            // Cleared so LoadAsync rereads the newly written file instead of keeping any earlier
            // text.
            _content = null;
            await LoadAsync();
        }
        catch (ProjectOperationException ex)
        {
            Toast.Error(ex.Message, "Couldn't create " + RelativePath);
        }
    }

    // Write-through: every edit cancels the pending save and schedules a new one.
    private void HandleChanged(File file, string content)
    {
        _content = content;
        // Cancelling the previous token makes its delay throw, so only the newest edit is written;
        // e.g. keystrokes 100 ms apart produce one save 300 ms after the last.
        _pendingSave?.Cancel();
        _pendingSave?.Dispose();
        _pendingSave = new CancellationTokenSource();
        // Discarded rather than awaited so typing is not blocked; SaveAfterDelayAsync catches its
        // own expected errors.
        _ = SaveAfterDelayAsync(file, content, _pendingSave.Token);
    }

    /// <summary>
    /// Writes <paramref name="content"/> back once the editor has been quiet for
    /// <see cref="SaveDebounceMs"/> and hasn't seen a newer edit. A failed save is surfaced rather
    /// than swallowed: the file would otherwise drift from what its viewer shows.
    /// </summary>
    private async Task SaveAfterDelayAsync(File file, string content, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(SaveDebounceMs, cancellationToken);
        }
        catch (TaskCanceledException)
        {
            // A superseded save ends here; the newer edit's own save carries its content.
            return;
        }
        try
        {
            // The same token is passed so a newer edit can also abort a write already under way.
            await file.WriteTextAsync(content, cancellationToken);
        }
        catch (TaskCanceledException)
        {
            // A newer edit superseded this save.
        }
        catch (ProjectOperationException ex)
        {
            Toast.Error(ex.Message, "Couldn't save " + RelativePath);
        }
    }

    public void Dispose()
    {
        ((IProjectScope)Project).Changed -= OnProjectSwitched;
        try
        {
            // A save still waiting out its delay is left to run on teardown, so an edit made under
            // 300 ms before disposal is still written.
            _pendingSave = null;
        }
        catch (ObjectDisposedException)
        {
            // Releasing the pending save on teardown is best-effort.
        }
    }
}
