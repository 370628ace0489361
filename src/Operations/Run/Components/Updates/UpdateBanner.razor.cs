using BridaVan.DesignSystem.Components;
using BridaVan.Shared.Updates;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Operations.Run.Components.Updates;


/// <summary>
/// Renders only while an automatic update is ready, downloading or launching; in every other state,
/// or with no update service registered, it renders nothing.
/// </summary>
public class UpdateBanner : ComponentBase, IDisposable {
    [Inject]
    private IServiceProvider Sp { get; set; } = null!;

    /// <summary>
    /// Resolved optionally, so hosts without an update service still render, just with no banner.
    /// </summary>
    private IUpdateService? Updates => Sp.GetService<IUpdateService>();

    private bool Show {
        get {
            // When auto-update is off the banner stays hidden, even mid-download.
            if (Updates is not { AutoUpdateEnabled: true } u) {
                return false;
            }

            return u.State is UpdateState.UpdateReady or UpdateState.Downloading
                or UpdateState.Launching;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        if (!Show) {
            return;
        }
        builder.OpenComponent<Tile>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)RenderStatus);
        builder.CloseComponent();
    }

    private void RenderStatus(RenderTreeBuilder builder) {
        // Safe to use ! here because Show already returned true, which needs a non-null service.
        var updates = Updates!;
        if (updates.State == UpdateState.UpdateReady) {
            RenderReady(builder, updates);
        }
        else if (updates.State == UpdateState.Downloading) {
            RenderDownloading(builder, updates);
        }
        else {
            RenderInstalling(builder, updates);
        }
    }

    private void RenderReady(RenderTreeBuilder builder, IUpdateService updates) {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex items-start gap-3");
        builder.OpenComponent<LucideIcon>(2);
        builder.AddComponentParameter(3, "Name", "refresh-cw");
        builder.AddComponentParameter(4, "Size", 20);
        builder.AddComponentParameter(5, "Class", "text-primary shrink-0 mt-0.5");
        builder.CloseComponent();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "flex-1 min-w-0");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "text-base font-semibold");
        builder.AddContent(10, "Version ");
        builder.AddContent(11, updates.AvailableVersion);
        builder.AddContent(12, " is ready to install");
        builder.CloseElement();
        // Static text, so it is added as markup and needs no per-element builder calls.
        builder.AddMarkupContent(13,
            "<div class=\"text-xs text-muted-foreground mt-1\">Downloaded and verified — it installs the next time you start BridaVan Desktop. " +
            "Installing now closes BridaVan Desktop and reopens it, so finish or stop your runs first.</div>");
        builder.CloseElement();

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "flex items-center gap-2 shrink-0");
        builder.OpenComponent<BbButton>(16);
        builder.AddComponentParameter(17, "Variant", ButtonVariant.Default);
        // default(ButtonSize) is passed on purpose, so the button gets the enum's zero member.
        builder.AddComponentParameter(18, "Size", default(ButtonSize));
        builder.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallAsync));
        builder.AddAttribute(20, "ChildContent", (RenderFragment)(content => {
            content.OpenComponent<LucideIcon>(0);
            content.AddComponentParameter(1, "Name", "refresh-cw");
            content.AddComponentParameter(2, "Size", 13);
            content.AddComponentParameter(3, "Class", "mr-1.5");
            content.CloseComponent();
            content.AddContent(4, "Install ");
            content.AddContent(5, updates.AvailableVersion);
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderDownloading(RenderTreeBuilder builder, IUpdateService updates) {
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "flex items-center gap-3");
        builder.OpenComponent<LucideIcon>(32);
        builder.AddComponentParameter(33, "Name", "download");
        builder.AddComponentParameter(34, "Size", 20);
        builder.AddComponentParameter(35, "Class", "text-primary shrink-0");
        builder.CloseComponent();

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "flex-1 min-w-0");
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "text-sm font-medium");
        builder.AddContent(40, "Downloading version ");
        builder.AddContent(41, updates.AvailableVersion);
        builder.CloseElement();
        builder.AddMarkupContent(42,
            "<div class=\"text-xs text-muted-foreground mt-0.5\">You'll be able to install it from here when it's done.</div>");
        builder.OpenComponent<BbProgress>(43);
        // The percentage is drawn against Max 100, so a value of 45 fills 45% of the bar.
        builder.AddComponentParameter(44, "Value", (double)updates.DownloadProgressPercent);
        builder.AddComponentParameter(45, "Max", 100d);
        builder.AddComponentParameter(46, "Class", "mt-2");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderInstalling(RenderTreeBuilder builder, IUpdateService updates) {
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "flex items-center gap-3");
        builder.OpenComponent<BbSpinner>(52);
        builder.AddComponentParameter(53, "Class", "shrink-0");
        builder.CloseComponent();

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "flex-1 min-w-0");
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "text-sm font-medium");
        builder.AddContent(58, "Installing version ");
        builder.AddContent(59, updates.AvailableVersion);
        builder.CloseElement();
        builder.AddMarkupContent(60,
            "<div class=\"text-xs text-muted-foreground mt-0.5\">BridaVan Desktop will close and reopen on the new version.</div>");
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized() {
        // Updates is resolved again on each access; subscribe and unsubscribe must reach the same
        // registered instance for the handler to be detached.
        if (Updates is not null) {
            Updates.OnChange += OnChanged;
        }
    }

    /// <summary>
    /// OnChange may be raised outside Blazor's dispatcher, so the re-render is marshalled back
    /// through InvokeAsync.
    /// </summary>
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Only wired to the button shown in the UpdateReady state, where the service is known to be
    /// non-null.
    /// </summary>
    private Task InstallAsync() => Updates!.InstallAsync();

    public void Dispose() {
        if (Updates is not null) {
            Updates.OnChange -= OnChanged;
        }
    }
}
