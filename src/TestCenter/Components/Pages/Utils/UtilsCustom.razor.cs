using BridaVan.DesignSystem;
using BridaVan.Devices.Declarations;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine.CustomTools.Migration;
using BridaVan.Persistence;
using BridaVan.Projects.Extending;
using BridaVan.Shared;
using BridaVan.TestCenter.Components.Utils;
using BridaVan.TestCenter.Domain;
using File = BridaVan.TestCenter.Domain.File;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components.Pages.Utils;

[Route("/utils/custom")]
public partial class UtilsCustom : ComponentBase, IDisposable
{
    /// Per-batch cap of the custom-tool drop zone — more custom tools than this in one
    /// project are almost certainly a mistake.
    private const int MaxFilesPerDrop = 20;

    /// Per-file cap when reading a tool someone dropped onto the page.
    private const long MaxToolBytes = 4 * ByteUnits.BytesPerMegabyte;
    /// Native confirmation for removing a tool file (null = no confirmation open).
    private File? _confirmRemove;
    /// A dropped tool whose name collides with an existing one awaiting overwrite confirmation:
    /// name + content.
    private (string Name, string Content)? _pendingOverwrite;

    #region DI

    [Inject] private ToastService Toast { get; set; } = null!;

    [Inject] private NavigationManager Nav { get; set; } = null!;

    [Inject] private IShellLauncher ShellLauncher { get; set; } = null!;

    [Inject] private ProjectManager Project { get; set; } = null!;

    #endregion

    private readonly LoopHandlers _loop = new();

    /// Results of the last manual "Check tools" run, keyed by file name — class-instance state
    /// like UtilsSharedCsx's _sharedSyntaxCheck / _bundle, persisting across re-renders.
    private readonly Dictionary<string, CustomToolFileRow.Check> _checks
        = new(StringComparer.OrdinalIgnoreCase);

    /// Multi-version package requests gathered when the page loads (and after a tool is added
    /// or removed) — static signals, not the transient imported-earlier findings kind.
    private IReadOnlyList<string> _packageWarnings = [];

    private void AskRemove(File file) => _confirmRemove = file;

    private void CancelRemove() => _confirmRemove = null;

    private RenderFragment ForgeAction => builder =>
    {
        builder.OpenComponent<BbButton>(0);
        builder.AddComponentParameter(1, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/utils/custom/generate")));
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(3);
            content.AddComponentParameter(4, "Name", "hammer");
            content.AddComponentParameter(5, "Size", 14);
            content.CloseComponent();
            content.AddMarkupContent(6, "\n            Forge a tool\n        ");
        }));
        builder.CloseComponent();
    };

    private IReadOnlyList<PageAction> FolderActions => [
            .. GetCsFiles().Count > 0 ? new PageAction[]
            {
                new(
                    "Check tools",
                    CheckAllAsync,
                    "list-checks",
                    _checks.Values.Any(c => c.State == CustomToolFileRow.CheckState.Checking)),
            } : [],
            .. Project.Current?.CustomTools?.FullPath is { } folderPath ? new PageAction[]
            {
                new("Open folder", () =>
                {
                    ShellLauncher.OpenWithDefaultApp(folderPath);
                    // The folder is opened without waiting on it, and Block: false keeps the
                    // action from showing as busy.
                    return Task.CompletedTask;
                }, "folder-open"),
            } : [],
        ];

    /// The page body below the header: package warnings, the tool list with its per-tool
    /// check results, the drop zone and the usage note.
    private void RenderToolsSection(RenderTreeBuilder builder)
    {
        foreach (var warning in _packageWarnings)
        {
            builder.OpenComponent<InlineWarning>(0);
            builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(content => content.AddContent(2, warning)));
            builder.CloseComponent();
        }

        if (GetCsFiles().Count > 0)
        {
            builder.OpenComponent<ItemList>(3);
            builder.AddComponentParameter(4, "AriaLabel", "Custom tools");
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(list =>
            {
                foreach (var file in GetCsFiles())
                {
                    list.OpenComponent<CustomToolFileRow>(6);
                    list.AddComponentParameter(7, "File", file);
                    list.AddComponentParameter(8, "OnRemove",
                        EventCallback.Factory.Create(this, _loop.For<File>(file, AskRemove)));
                    // When a tool hasn't been checked yet, the row gets null.
                    list.AddComponentParameter(9, "Result", _checks.GetValueOrDefault(file.Name));
                    list.AddComponentParameter(10, "OnFix",
                        EventCallback.Factory.Create(this, _loop.For<File>(file, FixAsync)));
                    list.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<UploadArea>(11);
        builder.AddComponentParameter(12, "Accept", ".cs");
        builder.AddComponentParameter(13, "MaxFileCount", MaxFilesPerDrop);
        builder.AddComponentParameter(14, "MaxFileSize", MaxToolBytes);
        builder.AddComponentParameter(15, "Hint", GetCsFiles().Count == 0
            ? "No custom tools yet. Drop a tool here, forge one, or copy it into utils/custom_tools/."
            : null);
        builder.AddComponentParameter(16, "OnFilesAdded",
            EventCallback.Factory.Create<IReadOnlyList<IBrowserFile>>(this, AddFilesAsync));
        builder.CloseComponent();
        builder.AddMarkupContent(17, "\n\n            ");
        builder.AddMarkupContent(18,
            "<p class=\"text-xs text-muted-foreground\">\n"
            + "                NuGet dependencies go at the top of the file as\n"
            + "                <span class=\"font-mono\">#:package Name@Version</span> directives. To change a tool, use\n"
            + "                its pen to describe the change to ToolForge, or edit it in your own IDE; the\n"
            + "                folder is watched.\n"
            + "            </p>");
    }

    private Task RemoveConfirmedAsync()
    {
        // When no removal is pending, this is a no-op, so a stray confirm does nothing.
        return _confirmRemove is not { } file ? Task.CompletedTask : RemoveAsync(file);
    }

    protected override void OnInitialized()
    {
        Project.Changed += OnProjectChanged;
        AnalyzePackages();
    }

    /// <summary>
    /// Project.Changed can fire off the renderer's thread, so the rescan and re-render go through
    /// InvokeAsync.
    /// </summary>
    private void OnProjectChanged() => InvokeAsync(() =>
    {
        AnalyzePackages();
        StateHasChanged();
    });

    /// <summary>
    /// Unsubscribing here stops a disposed page from being kept alive by the project event and
    /// re-rendered after it is gone.
    /// </summary>
    public void Dispose() => Project.Changed -= OnProjectChanged;

    /// The project's .cs tool files — in utils/custom_tools/ by convention. Empty when no
    /// project is open or utils/custom_tools/ doesn't exist yet.
    private List<File> GetCsFiles()
    {
        var project = Project.Current;
        var folder = project?.CustomTools;
        // Only direct children of custom_tools are listed; files in subfolders and .bak copies are
        // left out. The result is a fresh list on every call, so callers can loop over it while
        // the folder changes.
        return folder?.Nodes.OfType<File>()
            .Where(f => f.Name.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
            .ToList() ?? [];
    }

    /// Scans every tool's #:package directives into _packageWarnings: an interpreter parse
    /// error, and each package requested at two or more distinct versions. Unreadable files,
    /// and files the directive parser skips (some other interpreter's), don't contribute.
    private void AnalyzePackages()
    {
        var warnings = new List<string>();
        var perPackage = new Dictionary<string, List<(string File, string Version)>>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var file in GetCsFiles())
        {
            string content;
            try
            {
                content = System.IO.File.ReadAllText(file.FullPath);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                continue;
            }

            var scan = BridaVan.Operations.Run.Engine.CustomTools.PackageDirectiveParser.Parse(content);
            warnings.AddRange(scan.Errors.Select(e => $"{file.Name}: {e}"));
            foreach (var directive in scan.Directives)
            {
                // The dictionary ignores case, so "Newtonsoft.Json" and "newtonsoft.json" land in
                // one list and are compared as one package.
                if (!perPackage.TryGetValue(directive.Id, out var entries))
                    perPackage[directive.Id] = entries = [];
                entries.Add((file.Name, directive.Version));
            }
        }

        foreach (var (id, entries) in perPackage)
        {
            // Distinct compares the version strings exactly, so "1.0" and "1.0.0" count as two
            // versions and raise a warning even though NuGet treats them as equal.
            var versions = entries.Select(e => e.Version).Distinct().ToList();
            if (versions.Count < 2)
                continue;

            // Mirror the build resolver: the highest version wins (single-source upgrade).
            var winner = versions.OrderByDescending(
                    v => NuGet.Versioning.NuGetVersion.TryParse(v, out var parsed)
                        ? parsed
                        : new NuGet.Versioning.NuGetVersion(0, 0, 0))
                .First();
            var detail = string.Join(", ", entries.Select(e => $"{e.File} wants {e.Version}"));
            warnings.Add(
                $"Package '{id}' is requested at conflicting versions ({detail}) — the higher version {winner} is used at run start.");
        }

        _packageWarnings = warnings;
    }

    /// Checks every project tool, one at a time, updating the page as results arrive; the
    /// Actions toolbar's Check button shows the cross-component busy state while this runs.
    private async Task CheckAllAsync()
    {
        List<File> files = GetCsFiles();
        // Every row is marked Checking before the first compile starts, so the Check button's busy
        // state comes on at once and stays on until the last file finishes.
        foreach (var file in files)
            _checks[file.Name] = CustomToolFileRow.Check.Checking;

        foreach (var file in files)
        {
            await CheckAsync(file);
            // Re-render after each file so results show up one by one instead of all at the end of
            // the run.
            StateHasChanged();
        }
    }

    /// Compiles one tool against the project path — a fresh Roslyn compilation, authoritative
    /// regardless of whether the run-time script cache still holds an older one with different
    /// edits — and separately scans its source for inline-MCP usage napi5 doesn't cover.
    private async Task CheckAsync(File file)
    {
        var project = Project.Current;
        if (project is null)
            return;

        try
        {
            var source = await file.ReadTextAsync();
            // The compile is given the project path so that the tool is built in the same project
            // context a run uses.
            var errors = await BridaVan.Operations.Run.Engine.CustomTools.RoslynScriptLoader.CompileErrorsAsync(
                source, project.FullPath);
            _checks[file.Name] = errors.Count == 0
                ? new CustomToolFileRow.Check(
                    CustomToolFileRow.CheckState.Compiles,
                    [],
                    [])
                : new CustomToolFileRow.Check(
                    CustomToolFileRow.CheckState.Failed,
                    errors,
                    CustomToolMigration.Migrate(source).Item2);
        }
        catch (Exception ex) when (ex.Tolerates())
        {
            // The source unreadable (deleted or renamed on disk since the listing) — same
            // failed state, with the reason as the single finding.
            _checks[file.Name] = new CustomToolFileRow.Check(
                CustomToolFileRow.CheckState.Failed,
                [ex.Message],
                []);
        }
    }

    /// Runs the migrator over one tool's source. When it changes anything, the file as it was
    /// is stashed alongside as an inert <name>.bak (the customization-copies convention — the
    /// run's compilation only ever picks up utils/custom_tools/*.cs), the migrated text is
    /// written back, and the result indicator refreshes to Compiles — napi5 is gone, the
    /// probe sees napi6.
    private async Task FixAsync(File file)
    {
        var customTools = Project.Current?.CustomTools;
        if (customTools is null)
            return;

        _checks[file.Name] = CustomToolFileRow.Check.Checking;
        try
        {
            var source = await file.ReadTextAsync();
            var (migrated, replaced) = CustomToolMigration.Migrate(source);
            if (replaced.Count > 0)
            {
                // .bak convention: there is only ever ONE backup — the pristine original —
                // never a numbered chain (re-fixing replaces it; it doesn't accumulate).
                var backupName = file.Name + ".bak";
                // The match ignores case, so "Tool.cs.bak" is still found and replaced when the
                // tool is named "tool.cs". Only a File node is deleted; a folder with that name is
                // left alone, and the create that follows then fails into the error toast.
                if (customTools.Nodes.FirstOrDefault(n => string.Equals(n.Name, backupName,
                        StringComparison.OrdinalIgnoreCase)) is File existing)
                    await existing.DeleteAsync();

                // The backup is written before the migrated text. If the write fails, the original
                // content is still on disk in the .bak file.
                await customTools.CreateFileAsync(backupName, source);

                await file.WriteTextAsync(migrated);
                Toast.Success(
                    $"{string.Join(", ", replaced.Select(name => name + " → " + CustomToolMigration.Names[name]))}. "
                    + $"The file as it was is {backupName}.",
                    "Updated " + file.Name);
            }
        }
        catch (Exception ex) when (ex.Tolerates())
        {
            Toast.Error(ex.Message, "Couldn't update " + file.Name);
        }

        // This runs even when the migration failed or changed nothing, so the row never stays
        // stuck in Checking after FixAsync set it.
        await CheckAsync(file);
    }

    /// Adds the dropped .cs files to the project's custom-tool folder (utils/custom_tools/) — the
    /// same convention /utils/custom lists and the run compiles — creating the folder chain if it
    /// isn't there yet. An existing tool of a dropped name is not clobbered silently: it asks
    /// first.
    private async Task AddFilesAsync(IReadOnlyList<IBrowserFile> files)
    {
        // content is shared across loop iterations, but it is reassigned for every file before
        // use, so no text carries over from one file to the next.
        string content;
        foreach (var file in files)
        {
            // Any path the browser reports is stripped, so a tool can only be created by bare name
            // inside custom_tools.
            var name = Path.GetFileName(file.Name);
            if (!name.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
            {
                Toast.Error(name + ": only .cs files can be added.", "Couldn't add tool");
                continue;
            }

            try
            {
                content = await BrowserFiles.ReadAllTextAsync(file, MaxToolBytes);
            }
            catch (Exception ex) when (ex.Tolerates())
            {
                Toast.Error($"{name}: {ex.Message}", "Couldn't read the file");
                continue;
            }

            // Only one overwrite can be pending at a time. If a single drop holds several names
            // that already exist, each one replaces the last, and only the final one gets the
            // confirmation.
            if (GetCsFiles().Any(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)))
                _pendingOverwrite = (name, content);
            else
                await WriteToolAsync(name, content);
        }

        // A dropped tool can bring new multi-version requests (or land on a conflict the folder
        // already had) — recompute rather than trusting the earlier scan.
        AnalyzePackages();
    }

    /// The pending overwrite is confirmed: write the dropped tool over the existing one in
    /// place.
    private async Task ConfirmOverwriteAsync()
    {
        if (_pendingOverwrite is not (var name, var content))
            return;
        // The pending entry is cleared before any await, so a second confirm click returns early
        // instead of writing twice.
        _pendingOverwrite = null;

        var existing = GetCsFiles()
            .FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            try
            {
                // The existing tool is overwritten in place rather than deleted first, so a failed
                // write never leaves the folder without it.
                await existing.WriteTextAsync(content);
                Toast.Success("Added utils/custom_tools/" + existing.Name);
            }
            catch (Exception ex) when (ex.Tolerates())
            {
                Toast.Error(ex.Message, "Couldn't overwrite the tool");
                return;
            }

            AnalyzePackages();
            return;
        }

        await WriteToolAsync(name, content);
        AnalyzePackages();
    }

    private void CancelOverwrite() => _pendingOverwrite = null;

    private async Task WriteToolAsync(string name, string content)
    {
        var project = Project.Current;
        if (project is null)
            return;

        try
        {
            // The folders are created parent first: utils, then custom_tools inside it. Each step
            // reuses a folder that already exists.
            var utils = project.Find("utils") as Folder
                        ?? await project.CreateFolderAsync("utils");
            var customTools = project.CustomTools
                              ?? await utils.CreateFolderAsync("custom_tools");
            await customTools.CreateFileAsync(name, content);
            Toast.Success("Added utils/custom_tools/" + name);
        }
        catch (Exception ex) when (ex.Tolerates())
        {
            Toast.Error(ex.Message, "Couldn't add tool");
        }
    }

    private async Task RemoveAsync(File file)
    {
        // The confirmation is closed before anything else, so the dialog goes away even when no
        // project is open or the delete fails.
        _confirmRemove = null;
        var project = Project.Current;
        if (project is null)
            return;

        try
        {

            await ProjectCustomTools.DeleteFromAppAsync(ProjectRoot.Of(project.FullPath), file.Name);
            // The deletion goes through ProjectCustomTools rather than the File node, so the
            // project tree is refreshed here so that GetCsFiles stops listing the file.
            await project.RefreshAsync();
            Toast.Success("Removed " + file.Name);
        }
        catch (Exception ex) when (ex.Tolerates())
        {
            Toast.Error(ex.Message, "Couldn't remove tool");
        }

        // This runs after either outcome, so a removed tool's package requests drop out of the
        // warnings.
        AnalyzePackages();
    }
}
