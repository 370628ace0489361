using BridaVan.Shared.Updates;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Operations.Run.Components.Updates;

/// <summary>
/// The update status card: an install button once an update is downloaded, a progress bar
/// while it downloads, and a notice while it installs.
/// </summary>
public class UpdateBanner : ComponentBase, IDisposable
{
    [Inject]
    IServiceProvider Sp { get; set; } = default!;

    /// <summary>
    /// Whether the card shows: auto-update is on and an update is downloading, ready to install or
    /// being applied.
    /// </summary>
    private bool Show
    {
        get
        {
            var updates = Updates;
            // A null service or auto-update turned off hides the card, as does any state other
            // than these three.
            return updates is not null && updates.AutoUpdateEnabled
                && updates.State is UpdateState.Downloading or UpdateState.ReadyToInstall or UpdateState.Applying;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Show)
        {
            return;
        }

        // Show already proved the service is non-null, though it is resolved again because Updates
        // does a fresh lookup on each access.
        var updates = Updates!;
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "rounded-lg border border-border bg-card px-5 py-4");

        if (updates.State == UpdateState.ReadyToInstall)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "flex items-start gap-3");
            builder.OpenComponent<LucideIcon>(4);
            builder.AddComponentParameter(5, "Name", "refresh-cw");
            builder.AddComponentParameter(6, "Size", 20);
            builder.AddComponentParameter(7, "Class", "text-primary shrink-0 mt-0.5");
            builder.CloseComponent();

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "flex-1 min-w-0");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "text-base font-semibold");
            builder.AddContent(13, "Version ");
            // AvailableVersion is added as text content, so Blazor encodes it rather than treating
            // it as markup.
            builder.AddContent(14, updates.AvailableVersion);
            builder.AddContent(15, " is ready to install");
            builder.CloseElement();
            builder.AddMarkupContent(17, "<div class=\"text-xs text-muted-foreground mt-1\">Downloaded and verified — it installs the next time you start BridaVan Desktop. Installing now closes BridaVan Desktop and reopens it, so finish or stop your runs first.</div>");
            builder.CloseElement();

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "flex items-center gap-2 shrink-0");
            builder.OpenComponent<BbButton>(21);
            builder.AddComponentParameter(22, "Variant", ButtonVariant.Default);
            builder.AddComponentParameter(23, "Size", ButtonSize.Default);
            builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, InstallAsync));
            builder.AddAttribute(25, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<LucideIcon>(26);
                content.AddComponentParameter(27, "Name", "refresh-cw");
                content.AddComponentParameter(28, "Size", 13);
                content.AddComponentParameter(29, "Class", "mr-1.5");
                content.CloseComponent();
                content.AddContent(30, "Install ");
                content.AddContent(31, updates.AvailableVersion);
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (updates.State == UpdateState.Downloading)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "flex items-center gap-3");
            builder.OpenComponent<LucideIcon>(34);
            builder.AddComponentParameter(35, "Name", "download");
            builder.AddComponentParameter(36, "Size", 20);
            builder.AddComponentParameter(37, "Class", "text-primary shrink-0");
            builder.CloseComponent();

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "flex-1 min-w-0");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "text-sm font-medium");
            builder.AddContent(43, "Downloading version ");
            builder.AddContent(44, updates.AvailableVersion);
            builder.CloseElement();
            builder.AddMarkupContent(46, "<div class=\"text-xs text-muted-foreground mt-0.5\">You'll be able to install it from here when it's done.</div>");
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "h-1.5 w-full rounded-full bg-muted overflow-hidden mt-2");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "h-full rounded-full bg-primary transition-all");
            // The percentage is written straight into the width style; it is not clamped here, so
            // the bar relies on the service reporting a sensible range.
            builder.AddAttribute(51, "style", "width: " + updates.DownloadProgressPercent.ToString() + "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // Reached only for Applying, since Show admits just the three states and the two
            // others are handled above.
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "flex items-center gap-3");
            builder.OpenComponent<LucideIcon>(54);
            builder.AddComponentParameter(55, "Name", "loader-circle");
            builder.AddComponentParameter(56, "Size", 20);
            builder.AddComponentParameter(57, "Class", "text-primary shrink-0 animate-spin");
            builder.CloseComponent();

            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "flex-1 min-w-0");
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "text-sm font-medium");
            builder.AddContent(63, "Installing version ");
            builder.AddContent(64, updates.AvailableVersion);
            builder.CloseElement();
            builder.AddMarkupContent(66, "<div class=\"text-xs text-muted-foreground mt-0.5\">BridaVan Desktop will close and reopen on the new version.</div>");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Without the service there is nothing to subscribe to and the card never shows, so
        // skipping is sufficient.
        if (Updates is not null)
        {
            Updates.OnChange += OnChanged;
        }
    }

    // Change events may arrive off the renderer's thread, so re-render through InvokeAsync.
    private void OnChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Only wired to the button rendered in the ReadyToInstall state, which Show lets through only
    /// when the service exists.
    /// </summary>
    private Task InstallAsync() => Updates!.InstallAsync();

    // GetService rather than GetRequiredService: a missing service must hide the banner rather
    // than throw out of render.
    private IUpdateService? Updates => Sp.GetService<IUpdateService>();

    /// <summary>
    /// Unsubscribing stops the service, which may outlive this component, from keeping it alive and
    /// calling StateHasChanged after disposal.
    /// </summary>
    public void Dispose()
    {
        // GetService resolves again here; for a singleton this is the same instance subscribed to
        // in OnInitialized.
        if (Updates is not null)
        {
            Updates.OnChange -= OnChanged;
        }
    }
}
