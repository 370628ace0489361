using BridaVan.Operations.Run.Services.Dreaming;
using BridaVan.Operations.Run.Services.RunService;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.TestCenter.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.UI.Components.Layout;

public partial class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = null!;

    // Startup services injected here so they are materialized as soon as
    // the shell renders, rather than only when something further down the
    // tree resolves them.
    [Inject] private DreamingService DreamingService { get; set; } = null!;
    [Inject] private RunHostService RunHostService { get; set; } = null!;
    [Inject] private TriggerRuntime TriggerRuntime { get; set; } = null!;
    [Inject] private BridaVan.Devices.DeviceCenter.Services.ProjectProfileBinder ProfileBinder { get; set; } = null!;
    [Inject] private ProjectManager Project { get; set; } = null!;

    // The routes that presuppose a project. They stay reachable directly
    // when a project is open; with none open they bounce to the root route.
    private static readonly string[] ProjectRoutes =
    [
        "/dashboard",
        "/tests",
        "/plans",
        "/runs",
        "/utils",
        "/devices",
        "/dreaming",
    ];

    protected override void OnInitialized()
    {
        // Leave project routes whenever the open project goes away or the
        // location changes while no project is open.
        Project.Changed += OnProjectChanged;
        Nav.LocationChanged += OnLocationChanged;
        // Replace keeps a project route opened with no project out of history, so Back does not
        // return to it.
        RedirectIfProjectRouteWithoutProject(replace: true);
    }

    // Body content sits in an ErrorBoundary: a page that throws while
    // loading becomes a contained error card with a retry instead of
    // wiping the entire shell. The captured reference lets every location
    // change reset it.
    private void RecoverPage()
    {
        // Clears the error card and re-renders the body; the page may throw again.
        _pageError?.Recover();
    }

    private ErrorBoundary? _pageError;

    private void OnProjectChanged()
    {
        // Changed may be raised outside the renderer's synchronization context.
        _ = InvokeAsync(() =>
        {
            // Push rather than replace: closing a project is a user action, so the prior page
            // stays in history.
            RedirectIfProjectRouteWithoutProject(replace: false);
            StateHasChanged();
        });
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // Without this, an error card from one page would stay up after navigating to another.
        _pageError?.Recover();
        RedirectIfProjectRouteWithoutProject(replace: true);
    }

    private void RedirectIfProjectRouteWithoutProject(bool replace)
    {
        if (Project.Current is not null) return;
        var path = new Uri(Nav.Uri).AbsolutePath;
        // Matches the route itself or anything below it, so "/tests/5" counts but "/testsuite"
        // does not.
        if (ProjectRoutes.Any(r => path.Equals(r, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(r + "/", StringComparison.OrdinalIgnoreCase)))
            Nav.NavigateTo("/", replace);
    }

    public void Dispose()
    {
        // Project outlives this layout; without detaching, it would keep calling into a disposed
        // component.
        Project.Changed -= OnProjectChanged;
        Nav.LocationChanged -= OnLocationChanged;
    }
}
