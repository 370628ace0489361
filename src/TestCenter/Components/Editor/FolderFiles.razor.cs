using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.AspNetCore.Components.Web;
using File = BridaVan.TestCenter.Domain.File;

namespace BridaVan.TestCenter.Components.Editor;

public class FolderFiles : ComponentBase, IDisposable
{
    /// <summary>The folder whose files are shown; when it is missing an empty state offers to
    /// create it.</summary>
    [Parameter] public Folder? Folder { get; set; }

    /// <summary>Whether the selected file can be edited; otherwise it is only displayed.</summary>
    [Parameter] public bool Editable { get; set; }

    /// <summary>The project folder to show — e.g. "tests" or "utils". Used in the empty state
    /// and as the name of the folder that gets created.</summary>
    [Parameter, EditorRequired] public string FolderName { get; set; } = "";

    /// <summary>The empty-state and no-selection icon.</summary>
    [Parameter, EditorRequired] public string Icon { get; set; } = "folder";

    /// <summary>
    /// Description shown under the empty-state title.
    /// </summary>
    [Parameter] public string EmptyHint { get; set; } = "Create the folder to start maintaining files here.";

    /// <summary>The file extension offered for new files, e.g. ".md" or ".py"; ".md" when
    /// unset.</summary>
    [Parameter] public string? NewFileExtension { get; set; }

    /// <summary>Icon name shown with each file in the tree.</summary>
    [Parameter] public string? FileIcon { get; set; }

    /// <summary>Content pre-filled into each new file.</summary>
    [Parameter] public string? NewFileTemplate { get; set; }

    /// <summary>Basename of a new file without extension.</summary>
    [Parameter] public string NewFileBaseName { get; set; } = "new_test";

    /// <summary>Files seeded into a newly created folder — relative path → content.</summary>
    [Parameter] public IReadOnlyDictionary<string, string>? SeedFiles { get; set; }

    /// <summary>
    /// Placeholder text for the file tree's search box.
    /// </summary>
    [Parameter] public string SearchPlaceholder { get; set; } = "Find file…";

    /// <summary>Appended to the selected file's breadcrumb.</summary>
    [Parameter] public RenderFragment<File>? Trailing { get; set; }

    /// <summary>A path relative to the project to open once the folder has loaded.</summary>
    [Parameter] public string? InitialPath { get; set; }

    /// <summary>
    /// Maps a relative path to the latest known text, including edits not yet saved.
    /// </summary>
    private readonly Dictionary<string, string> _contentCache = new();
    /// <summary>
    /// Relative paths of Markdown files shown as source instead of rendered. The choice is kept
    /// across file switches.
    /// </summary>
    private readonly HashSet<string> _source = [];
    /// <summary>
    /// Maps a relative path to the cancellation source of that file's pending save.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _pendingSaves = [];
    /// <summary>
    /// The InitialPath value that has already been opened.
    /// </summary>
    private string? _handledInitialPath;

    [Inject] private BlazorBlueprint.Components.ToastService ToastService { get; set; } = null!;
    [Inject] private IShellLauncher ShellLauncher { get; set; } = null!;
    [Inject] private ProjectManager Project { get; set; } = null!;

    /// <summary>
    /// The selection is kept as a path so renames and deletes can remap or clear it.
    /// </summary>
    private string? _activePath;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Without a folder, only the create-folder empty state is shown, and no sidebar tree is
        // rendered.
        if (Folder is null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex-1 flex items-center justify-center h-full");
            builder.OpenComponent<BbEmpty>(2);
            builder.AddComponentParameter(3, "Title", "No " + FolderName + " folder yet");
            builder.AddComponentParameter(4, "Description", EmptyHint);
            builder.AddComponentParameter(5, "Icon", (RenderFragment)(icon =>
            {
                icon.OpenComponent<LucideIcon>(6);
                icon.AddComponentParameter(7, "Name", Icon);
                icon.AddComponentParameter(8, "Size", 28);
                icon.CloseComponent();
            }));
            builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(actions =>
            {
                actions.OpenComponent<BbButton>(10);
                actions.AddComponentParameter(11, "Variant", ButtonVariant.Default);
                actions.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateFolderAsync));
                actions.AddComponentParameter(13, "ChildContent", (RenderFragment)(label =>
                {
                    label.OpenComponent<LucideIcon>(14);
                    label.AddComponentParameter(15, "Name", "folder-plus");
                    label.AddComponentParameter(16, "Size", 14);
                    label.AddComponentParameter(17, "Class", "mr-2");
                    label.CloseComponent();
                    label.AddContent(18, "Create ");
                    label.OpenElement(19, "span");
                    label.AddAttribute(20, "class", "font-mono ml-1");
                    label.AddContent(21, FolderName);
                    label.CloseElement();
                    label.AddContent(22, " folder");
                }));
                actions.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        // The file tree is rendered into the shell's sidebar section, not inside this component's
        // markup.
        builder.OpenComponent<SectionContent>(23);
        builder.AddComponentParameter(24, "SectionName", "shell-sidebar-pane");
        builder.AddComponentParameter(25, "ChildContent", SidebarPane);
        builder.CloseComponent();

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "flex h-full min-h-0");
        builder.OpenElement(29, "section");
        builder.AddAttribute(30, "class", "flex-1 min-w-0 flex flex-col min-h-0 bg-background");

        // The file resolved for this render is captured once, so the lambdas below act on this
        // render's file.
        var selected = _active;
        if (selected is not null)
        {
            builder.OpenComponent<EditorBreadcrumb>(31);
            builder.AddComponentParameter(32, "File", selected);
            builder.AddComponentParameter(33, "Trailing", (RenderFragment)(trailing =>
            {
                if (Editable && IsMarkdown(selected.Name))
                {
                    trailing.OpenComponent<EditorModeToggle>(34);
                    trailing.AddComponentParameter(35, "Source", _source.Contains(selected.RelativePath));
                    trailing.AddComponentParameter(36, "SourceChanged", EventCallback.Factory.Create<bool>(this, s => SetSource(selected.RelativePath, s)));
                    trailing.CloseComponent();
                }

                trailing.AddContent(37, Trailing?.Invoke(selected));

                trailing.OpenComponent<TextLink>(39);
                trailing.AddComponentParameter(40, "Icon", "external-link");
                trailing.AddComponentParameter(41, "Tone", TextLinkTone.Muted);
                trailing.AddAttribute(42, "title", "Open file in default app");
                trailing.AddComponentParameter(43, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenExternally(selected.FullPath)));
                trailing.AddComponentParameter(44, "ChildContent", (RenderFragment)(link => link.AddContent(45, "Open externally")));
                trailing.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "flex-1 min-h-0 flex flex-col overflow-hidden bg-background");
            // No cached text yet means the read is still in flight or has failed, so a loading
            // skeleton is shown.
            if (!_contentCache.TryGetValue(selected.RelativePath, out var content))
            {
                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "px-4 py-10 space-y-3");
                builder.AddAttribute(50, "aria-busy", "true");
                builder.AddAttribute(51, "aria-label", "Opening the file");
                builder.AddAttribute(52, "data-loading", "document");
                builder.OpenComponent<BbSkeleton>(53);
                builder.AddComponentParameter(54, "Width", "40%");
                builder.AddComponentParameter(55, "Height", "1.25rem");
                builder.CloseComponent();
                builder.OpenComponent<BbSkeleton>(57);
                builder.AddComponentParameter(58, "Width", "90%");
                builder.AddComponentParameter(59, "Height", "0.875rem");
                builder.CloseComponent();
                builder.OpenComponent<BbSkeleton>(61);
                builder.AddComponentParameter(62, "Width", "80%");
                builder.AddComponentParameter(63, "Height", "0.875rem");
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (IsMarkdown(selected.Name))
            {
                if (Editable)
                {
                    builder.OpenComponent<MarkdownEditor>(64);
                    builder.AddComponentParameter(65, "Content", content);
                    builder.AddComponentParameter(66, "ContentChanged", EventCallback.Factory.Create<string>(this, c => HandleContentChanged(selected, c)));
                    builder.AddComponentParameter(67, "ShowSource", _source.Contains(selected.RelativePath));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<MarkdownViewer>(68);
                    builder.AddComponentParameter(69, "Content", content);
                    builder.CloseComponent();
                }
            }
            else if (Editable)
            {
                builder.OpenComponent<TextEditor>(70);
                builder.AddComponentParameter(71, "Content", content);
                builder.AddComponentParameter(72, "ContentChanged", EventCallback.Factory.Create<string>(this, c => HandleContentChanged(selected, c)));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(73, "pre");
                builder.AddAttribute(74, "class", "flex-1 min-h-0 overflow-auto px-6 py-4 text-xs mono whitespace-pre-wrap");
                builder.AddContent(75, content);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(76, "div");
            builder.AddAttribute(77, "class", "flex-1 flex flex-col items-center justify-center text-muted-foreground gap-1.5");
            builder.OpenComponent<LucideIcon>(78);
            builder.AddComponentParameter(79, "Name", Icon);
            builder.AddComponentParameter(80, "Size", 24);
            builder.CloseComponent();
            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "mt-2.5 text-sm text-foreground font-semibold");
            builder.AddContent(83, "No file selected");
            builder.CloseElement();
            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "text-xs");
            builder.AddContent(86, "Pick one from the tree on the left.");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Open the linked file once the folder is in.
        if (!string.IsNullOrEmpty(InitialPath) && InitialPath != _handledInitialPath
            && Folder?.Find(InitialPath) is File linked)
        {
            // This records the handled path so the same InitialPath is opened only once. If the
            // folder has not loaded yet, Find fails and the next parameter set tries again.
            _handledInitialPath = InitialPath;
            _activePath = linked.RelativePath;
            // This is not awaited. The read re-renders the component itself when it finishes.
            _ = EnsureContentLoadedAsync(linked);
        }
    }

    // Built once per instance so the sidebar fragment isn't recreated on each re-render.
    private RenderFragment? _sidebarPane;
    /// <summary>
    /// The lambda reads the fields and parameters only when it runs, so caching it does not freeze
    /// _activePath or the other values.
    /// </summary>
    private RenderFragment SidebarPane => _sidebarPane ??= (RenderFragment)(tree =>
    {
        tree.OpenComponent<FileTree>(0);
        tree.AddComponentParameter(1, "Root", Folder);
        tree.AddComponentParameter(2, "ActivePath", _activePath);
        tree.AddComponentParameter(3, "OnFileOpen", EventCallback.Factory.Create<File>(this, HandleFileOpenAsync));
        tree.AddComponentParameter(4, "OnPathChanged", EventCallback.Factory.Create<(string, string)>(this, HandlePathChanged));
        tree.AddComponentParameter(5, "OnPathDeleted", EventCallback.Factory.Create<string>(this, HandlePathDeleted));
        tree.AddComponentParameter(6, "DefaultExtension", NewFileExtension ?? ".md");
        tree.AddComponentParameter(7, "NewFileBaseName", NewFileBaseName);
        tree.AddComponentParameter(8, "NewFileContent", NewFileTemplate);
        tree.AddComponentParameter(9, "FileIcon", FileIcon);
        tree.AddComponentParameter(10, "SearchPlaceholder", SearchPlaceholder);
        tree.CloseComponent();
    });

    /// <summary>
    /// This is resolved from the path on every access, so it is null once the path no longer names
    /// a File in the folder.
    /// </summary>
    private BridaVan.TestCenter.Domain.File? _active => _activePath is null ? null : Folder?.Find(_activePath) as File;

    private async Task HandleFileOpenAsync(File file)
    {
        _activePath = file.RelativePath;
        await EnsureContentLoadedAsync(file);
    }

    private void HandlePathChanged((string OldPath, string NewPath) e)
    {
        var (oldPath, newPath) = e;
        // A rename moves the selection, cached text and source-view flags to the new path. For
        // example, renaming "tests/a" to "tests/b" turns "tests/a/x.md" into "tests/b/x.md".
        if (_activePath == oldPath)
            _activePath = newPath;
        else if (_activePath is not null && _activePath.StartsWith(oldPath + "/", StringComparison.OrdinalIgnoreCase))
            _activePath = newPath + _activePath[oldPath.Length..];

        RemapDict(_contentCache, oldPath, newPath);
        RemapSet(_source, oldPath, newPath);
    }

    private void HandlePathDeleted(string path)
    {
        if (_activePath is not null && IsSelfOrDescendant(_activePath, path))
            _activePath = null;

        foreach (var key in _contentCache.Keys.Where(k => IsSelfOrDescendant(k, path)).ToList())
            _contentCache.Remove(key);

        _source.RemoveWhere(p => IsSelfOrDescendant(p, path));
    }

    private async Task EnsureContentLoadedAsync(File file)
    {
        // Content is read only once per path. Later opens show the cached text, including unsaved
        // edits.
        if (_contentCache.ContainsKey(file.RelativePath))
            return;

        try
        {
            _contentCache[file.RelativePath] = await file.ReadTextAsync();
            // This can run fire-and-forget from OnParametersSet, so the re-render is marshalled
            // through InvokeAsync.
            await InvokeAsync(StateHasChanged);
        }
        catch (ProjectOperationException e)
        {
            ToastService.Error(e.Message, $"Couldn't read {file.RelativePath}");
        }
    }

    private const int SaveDebounceMs = 300;

    private void HandleContentChanged(File file, string content)
    {
        // The cache is updated before the save is scheduled. This keeps a re-render or a switch
        // back to this file showing the edited text even if the save has not run or has failed.
        _contentCache[file.RelativePath] = content;

        // A newer edit to the same path cancels the earlier pending save. A burst of keystrokes
        // 100 ms apart therefore writes once, 300 ms after the last one.
        if (_pendingSaves.TryGetValue(file.RelativePath, out var existing))
        {
            existing.Cancel();
            existing.Dispose();
        }

        var cts = new CancellationTokenSource();
        _pendingSaves[file.RelativePath] = cts;
        _ = SaveAfterDelayAsync(file, content, cts.Token);
    }

    /// <summary>
    /// Debounced write for one file. The content is captured at edit time, so each pending save
    /// writes the text as it stood after that edit, never a later one.
    /// </summary>
    private async Task SaveAfterDelayAsync(File file, string content, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(SaveDebounceMs, cancellationToken);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // The delay can finish in the same moment a newer edit cancels it. This check stops the
        // older content from being written anyway.
        if (cancellationToken.IsCancellationRequested)
            return;

        try
        {
            // The token also reaches the write, so an edit arriving mid-write can cancel it. The
            // swallowed cancellation is expected because a newer save is already queued.
            await file.WriteTextAsync(content, cancellationToken);
            // Written, so no longer pending: Dispose must not write this cached text over later
            // changes made to the file elsewhere.
            if (_pendingSaves.TryGetValue(file.RelativePath, out var own) && own.Token == cancellationToken)
                _pendingSaves.Remove(file.RelativePath);
        }
        catch (TaskCanceledException)
        {
        }
        catch (ProjectOperationException e)
        {
            ToastService.Error(e.Message, $"Couldn't save {file.RelativePath}");
        }
    }

    /// <summary>
    /// Saves still waiting out their delay are cancelled here, and the latest cached text of each
    /// such file is written at once instead.
    /// </summary>
    public void Dispose()
    {
        foreach (var (path, cts) in _pendingSaves)
        {
            try
            {
                cts.Cancel();
                cts.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }
            if (_contentCache.TryGetValue(path, out var content) && Folder?.Find(path) is File file)
                _ = FlushAsync(file, content);
        }
        _pendingSaves.Clear();
    }

    private async Task FlushAsync(File file, string content)
    {
        try
        {
            await file.WriteTextAsync(content, CancellationToken.None);
        }
        catch (ProjectOperationException e)
        {
            ToastService.Error(e.Message, $"Couldn't save {file.RelativePath}");
        }
    }

    private void SetSource(string relativePath, bool source)
    {
        if (source) _source.Add(relativePath); else _source.Remove(relativePath);
    }

    /// <summary>Create the folder under the project root and seed its declared files.</summary>
    private async Task CreateFolderAsync()
    {
        // Does nothing when there is no current project or no folder name.
        if (Project.Current is not { } project || string.IsNullOrEmpty(FolderName))
            return;

        try
        {
            var folder = await project.CreateFolderAsync(FolderName);
            // Seed files are created one after another. A failure stops the remaining seeds and
            // shows a single toast.
            if (SeedFiles is not null)
                foreach (var (relativePath, content) in SeedFiles)
                    await folder.CreateFileAsync(relativePath, content);
        }
        catch (ProjectOperationException e)
        {
            ToastService.Error(e.Message, $"Couldn't create {FolderName} folder");
        }
    }

    /// <summary>Open the file in its registered default application.</summary>
    private void OpenExternally(string path)
    {
        try
        {
            ShellLauncher.OpenWithDefaultApp(path);
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            ToastService.Error(ex.Message, "Couldn't open");
        }
    }

    /// <summary>
    /// The extension match ignores case, so "README.MD" counts as Markdown.
    /// </summary>
    private static bool IsMarkdown(string name) =>
        name.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".markdown", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True for the path itself or anything under it: "a/b" is under "a", but "ab" is not.
    /// </summary>
    private static bool IsSelfOrDescendant(string candidate, string ancestor) =>
        candidate == ancestor || candidate.StartsWith(ancestor + "/", StringComparison.OrdinalIgnoreCase);

    private static void RemapSet(HashSet<string> set, string oldPrefix, string newPrefix)
    {
        // The matches are snapshotted before the set is changed, because removing from and adding
        // to a HashSet during enumeration would throw.
        foreach (var item in set.Where(s => s == oldPrefix || s.StartsWith(oldPrefix + "/", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            set.Remove(item);
            set.Add(item == oldPrefix ? newPrefix : newPrefix + item[oldPrefix.Length..]);
        }
    }

    private static void RemapDict<TValue>(Dictionary<string, TValue> dict, string oldPrefix, string newPrefix)
    {
        // The matching keys are copied with ToList first, because the dictionary cannot be changed
        // while its keys are being enumerated.
        foreach (var key in dict.Keys.Where(k => k == oldPrefix || k.StartsWith(oldPrefix + "/", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            var value = dict[key];
            dict.Remove(key);
            dict[key == oldPrefix ? newPrefix : newPrefix + key[oldPrefix.Length..]] = value;
        }
    }
}
