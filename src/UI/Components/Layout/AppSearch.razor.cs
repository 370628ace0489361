using BridaVan.DesignSystem.Components;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Services;
using BridaVan.Shared;
using BridaVan.TestCenter.Components;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using File = BridaVan.TestCenter.Domain.File;

namespace BridaVan.UI.Components.Layout;

/// <summary>
/// The desktop's search: matches the app's pages, devices, and the project's
/// test, plan and format files by name and contents. Enter opens the first
/// result, Esc clears; "/" focuses it (installed through JS interop).
/// </summary>
public class AppSearch : ComponentBase
{
    private const string CssScope = "b-hzc2anuxwh";

    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Inject] private DeviceProfileService Devices { get; set; } = null!;

    [Inject] private NavigationManager Nav { get; set; } = null!;

    [Inject] private ProjectManager Project { get; set; } = null!;

    private readonly LoopHandlers _loop = new();

    private ElementReference _searchInput;

    private string _query = "";

    /// <summary>
    /// Replaced rather than mutated on each input. ClearSearch swaps in an empty list, which hides
    /// the results panel.
    /// </summary>
    private List<SearchHit> _results = new();

    /// <summary>
    /// The project the content index was built for. Contents are read once per project instance, so
    /// later edits show up only after Project.Current becomes another instance.
    /// </summary>
    private Project? _indexedProject;

    /// <summary>Relative path -> lower-cased contents of every file a page opens, for content search.</summary>
    private readonly Dictionary<string, string> _contentIndex = new(StringComparer.Ordinal);

    /// <summary>The app's own pages.</summary>
    private static readonly (string Label, string Icon, string Url)[] Pages =
    [
        ("Dashboard", "bar-chart-3", "/dashboard"),
        ("Tests", "folder-tree", "/tests"),
        ("Test Plans", "list-todo", "/plans"),
        ("Extending", "puzzle", "/utils"),
        ("Devices", "monitor", "/devices"),
        ("Runs", "circle-play", "/runs"),
    ];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "bridavan-app-search-wrap");
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "bridavan-app-search relative");
        builder.AddAttribute(5, CssScope);

        builder.OpenComponent<LucideIcon>(6);
        builder.AddComponentParameter(7, "Name", "search");
        builder.AddComponentParameter(8, "Size", 14);
        builder.AddComponentParameter(9, "Class", "bridavan-app-search__icon");
        builder.CloseComponent();
        builder.AddMarkupContent(10, "\n        ");

        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "type", "search");
        builder.AddAttribute(13, "class", "bridavan-app-search__input");
        builder.AddAttribute(14, "placeholder", "Search files and pages…");
        builder.AddAttribute(15, "autocapitalize", "off");
        builder.AddAttribute(16, "autocorrect", "off");
        builder.AddAttribute(17, "spellcheck", "false");
        builder.AddAttribute(18, "autocomplete", "off");
        builder.AddAttribute(19, "value", _query);
        builder.AddAttribute(20, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleSearchInputAsync));
        builder.AddAttribute(21, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleSearchKeyDown));
        builder.AddAttribute(22, CssScope);
        // The captured reference is handed to JS after the first render. It is not populated
        // before then.
        builder.AddElementReferenceCapture(23, element => _searchInput = element);
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n        ");
        builder.AddMarkupContent(25, "<kbd class=\"bridavan-app-search__kbd\" " + CssScope + ">/</kbd>");

        if (_results.Count > 0)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "bridavan-app-search__results");
            builder.AddAttribute(28, CssScope);
            foreach (var hit in _results)
            {
                builder.OpenComponent<NavRow>(29);
                builder.AddComponentParameter(30, "Icon", hit.Icon);
                builder.AddComponentParameter(31, "Label", hit.Label);
                builder.AddComponentParameter(32, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(hit, Navigate)));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The focus shortcut is installed once. Tolerated failures are swallowed, which leaves the
    /// search usable without "/".
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }
        try
        {
            await JS.InvokeVoidAsync("taskSearch.installGlobalSearchFocus", _searchInput);
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
        }
    }

    private async Task HandleSearchInputAsync(ChangeEventArgs e)
    {
        _query = e.Value?.ToString() ?? "";
        // Contents are read only once the trimmed query has at least two characters. For example,
        // " a " trims to "a" and reads nothing, though it still searches any index already built.
        if (_query.Trim().Length >= 2 && Project.Current is { } project)
        {
            await EnsureContentIndexAsync(project);
        }
        _results = ComputeResults(_query);
    }

    private async Task EnsureContentIndexAsync(Project project)
    {
        if (ReferenceEquals(_indexedProject, project))
        {
            return;
        }

        // Set before the reads. Input arriving while they are awaited returns at once and searches
        // only what has been indexed so far.
        _indexedProject = project;
        _contentIndex.Clear();
        foreach (var file in CollectFiles(project))
        {
            // Same filter as AddFileHits, so only files a result can open are read.
            if (PageFor(project, file.RelativePath) is null)
            {
                continue; // Not text any page opens.
            }
            try
            {
                // Stored lower-cased. ContentMatches still compares ignoring case, so the query's
                // case doesn't matter.
                _contentIndex[file.RelativePath] = (await file.ReadTextAsync()).ToLowerInvariant();
            }
            catch (Exception exception) when (Boundary.Tolerates(exception))
            {
                // The file moved or went away since the tree last enumerated it.
            }
        }
    }

    private void HandleSearchKeyDown(KeyboardEventArgs e)
    {
        // The first result follows insertion order: pages, then devices, then files.
        if (e.Key == "Enter" && _results.Count > 0)
        {
            Navigate(_results[0]);
        }
        else if (e.Key == "Escape")
        {
            ClearSearch();
        }
    }

    private void Navigate(SearchHit hit)
    {
        ClearSearch();
        Nav.NavigateTo(hit.Url);
    }

    private void ClearSearch()
    {
        _query = "";
        _results = new();
    }

    private List<SearchHit> ComputeResults(string query)
    {
        // "  Te " becomes "Te", which matches both "Tests" and "Test Plans".
        var q = query.Trim();
        if (q.Length == 0)
        {
            return new();
        }
        var hits = new List<SearchHit>();
        AddPageHits(hits, q);
        AddDeviceHits(hits, q);
        AddFileHits(hits, q);
        // Pages are added without a limit; there are six at most. Devices and files stop at 12,
        // and Take bounds the total at 12.
        return hits.Take(12).ToList();
    }

    private static void AddPageHits(List<SearchHit> hits, string q)
    {
        foreach (var (label, icon, url) in Pages)
        {
            if (label.Contains(q, StringComparison.OrdinalIgnoreCase))
            {
                hits.Add(new SearchHit(label, "page", icon, url));
            }
        }
    }

    private void AddDeviceHits(List<SearchHit> hits, string q)
    {
        foreach (var device in Devices.Profiles)
        {
            // Checked before adding, so the list never grows past 12.
            if (hits.Count >= 12)
            {
                return;
            }
            if (device.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
            {
                hits.Add(new SearchHit(device.Name, "device", device.Icon ?? "monitor", "/devices"));
            }
        }
    }

    private void AddFileHits(List<SearchHit> hits, string q)
    {
        if (Project.Current is not { } project)
        {
            return;
        }
        foreach (var file in CollectFiles(project))
        {
            if (hits.Count >= 12)
            {
                return;
            }
            if (PageFor(project, file.RelativePath) is not { } page)
            {
                continue; // Only text the app can open.
            }
            // A name or path match wins. Contents are searched only when both miss, and the detail
            // then reads "match inside file" instead of the path.
            var nameHit = file.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || file.RelativePath.Contains(q, StringComparison.OrdinalIgnoreCase);
            // Files not yet indexed never give a content hit.
            var contentHit = !nameHit && ContentMatches(file.RelativePath, q);
            if (nameHit || contentHit)
            {
                hits.Add(new SearchHit(
                    file.Name,
                    contentHit ? "match inside file" : file.RelativePath,
                    "file-text",
                    page + "?open=" + Uri.EscapeDataString(file.RelativePath)));
            }
        }
    }

    /// <summary>Whether the file's indexed contents carry the query.</summary>
    private bool ContentMatches(string relativePath, string q) =>
        _contentIndex.TryGetValue(relativePath, out var text) && text.Contains(q, StringComparison.OrdinalIgnoreCase);

    /// <summary>The user-facing page that opens files in the given project folder - null if it's not one.</summary>
    private static string? PageFor(Project project, string relativePath)
    {
        // Checked in order, so a TestsPath of "plans" maps to /tests. Paths are compared with "/"
        // separators and ignoring case. A path equal to TestsPath itself, with no trailing slash,
        // matches nothing.
        if (relativePath.StartsWith(project.TestsPath + "/", StringComparison.OrdinalIgnoreCase))
        {
            return "/tests";
        }
        if (relativePath.StartsWith("plans/", StringComparison.OrdinalIgnoreCase))
        {
            return "/plans";
        }
        if (relativePath.Equals("utils/format.md", StringComparison.OrdinalIgnoreCase))
        {
            return "/utils/reporting";
        }
        return null;
    }

    /// <summary>Every file under the folder, including nested folders.</summary>
    private static IEnumerable<File> CollectFiles(Folder folder)
    {
        // Depth-first and lazy, in the folder's node order. This order decides the order of file
        // results.
        foreach (var node in folder.Nodes)
        {
            if (node is File file)
            {
                yield return file;
            }
            else if (node is Folder subfolder)
            {
                foreach (var nested in CollectFiles(subfolder))
                {
                    yield return nested;
                }
            }
        }
    }

    private sealed record SearchHit(string Label, string Detail, string Icon, string Url);
}
