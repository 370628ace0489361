namespace BridaVan.Operations.Run.Components.Runs;

using BridaVan.Devices.Declarations;
using BridaVan.TestCenter.Components;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

/// <summary>
/// Modal shown only while Subject is set; the parent opens it by setting Subject and closes it by
/// clearing it again.
/// </summary>
public class DevicePickerDialog : ComponentBase
{
    private const string DefaultIcon = "monitor";

    private readonly LoopHandlers _loop = new();

    /// <summary>Device configurations to choose from.</summary>
    [Parameter]
    [EditorRequired]
    public IReadOnlyList<Profile> Profiles { get; set; } = [];

    /// <summary>What's being rerun — the run label or a test's name. Drives the title; null keeps the dialog closed.</summary>
    [Parameter]
    public string? Subject { get; set; }

    /// <summary>Why the picker shows up (e.g. "This run needs them unplugged"). Muted note.</summary>
    [Parameter]
    public string? Reason { get; set; }

    /// <summary>Raised with the device the operator picked.</summary>
    [Parameter]
    public EventCallback<Profile> OnPick { get; set; }

    /// <summary>Raised when the operator cancels.</summary>
    [Parameter]
    public EventCallback OnCancel { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Null Subject renders nothing at all, so the dialog closes without any extra state.
        if (Subject == null)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fixed inset-0 z-50 flex items-center justify-center bg-black/40 backdrop-blur-sm");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        // A click on the dimmed backdrop counts as cancel; the inner panel stops propagation so
        // clicks inside it don't reach here.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        // Escape cancels too. The handler is synchronous, so the cancel task is discarded rather
        // than awaited.
        builder.AddAttribute(5, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) =>
        {
            if (e.Key == "Escape")
            {
                _ = OnCancel.InvokeAsync();
            }
        }));

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "w-full max-w-md mx-4 rounded-lg border bg-card shadow-xl flex flex-col");
        // Without this, every click on a device or the Cancel button would also bubble to the
        // backdrop and raise OnCancel.
        builder.AddEventStopPropagationAttribute(8, "onclick", true);

        builder.OpenElement(9, "header");
        builder.AddAttribute(10, "class", "px-5 py-3 border-b flex items-center gap-2 shrink-0");
        builder.OpenComponent<LucideIcon>(11);
        builder.AddComponentParameter(12, "Name", "rotate-ccw");
        builder.AddComponentParameter(13, "Size", 16);
        builder.AddComponentParameter(14, "Class", "text-muted-foreground");
        builder.CloseComponent();
        builder.OpenElement(16, "h2");
        builder.AddAttribute(17, "class", "text-base font-semibold truncate");
        builder.AddContent(18, "Rerun ");
        builder.AddContent(19, Subject);
        builder.AddContent(20, " on…");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "px-5 py-4 space-y-2");
        if (Reason != null)
        {
            builder.OpenElement(24, "p");
            builder.AddAttribute(25, "class", "text-xs text-muted-foreground");
            builder.AddContent(26, Reason);
            builder.CloseElement();
        }

        // An empty profile list still shows the dialog, with only the hint and Cancel, so the
        // operator can back out.
        if (Profiles.Count == 0)
        {
            builder.AddMarkupContent(27, "<p class=\"text-sm text-muted-foreground py-2\">No devices are configured — add one on the Devices page first.</p>");
        }
        else
        {
            builder.OpenElement(28, "ul");
            builder.AddAttribute(29, "class", "space-y-0.5 max-h-72 overflow-auto");
            // Every item reuses the same sequence numbers, which Blazor expects for content
            // produced inside a loop.
            foreach (var profile in Profiles)
            {
                builder.OpenElement(30, "li");
                builder.OpenElement(31, "button");
                builder.AddAttribute(32, "type", "button");
                builder.AddAttribute(33, "class", "w-full text-left flex items-center gap-2 px-2 py-1.5 rounded-md hover:bg-accent text-foreground");
                // Handlers come from _loop keyed by profile rather than from a fresh lambda per
                // render.
                builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(profile, PickAsync)));
                builder.OpenComponent<LucideIcon>(35);
                // A profile without its own icon falls back to the generic monitor icon.
                builder.AddComponentParameter(36, "Name", profile.Icon ?? DefaultIcon);
                builder.AddComponentParameter(37, "Size", 14);
                builder.AddComponentParameter(38, "Class", "shrink-0 text-muted-foreground");
                builder.CloseComponent();
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "class", "text-sm font-medium truncate flex-1");
                builder.AddContent(42, profile.Name);
                builder.CloseElement();
                // The description span is left out entirely when the description is null or empty,
                // so no blank span takes up space.
                if (!string.IsNullOrEmpty(profile.Description))
                {
                    builder.OpenElement(43, "span");
                    builder.AddAttribute(44, "class", "text-[11px] text-muted-foreground truncate");
                    builder.AddContent(45, profile.Description);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        builder.OpenElement(47, "footer");
        builder.AddAttribute(48, "class", "flex items-center justify-end gap-2 px-5 py-3 border-t shrink-0");
        builder.OpenComponent<BbButton>(49);
        builder.AddComponentParameter(50, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(51, "Size", ButtonSize.Small);
        builder.AddComponentParameter(52, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddAttribute(53, "ChildContent", (RenderFragment)(content => content.AddContent(54, "Cancel")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private Task PickAsync(Profile profile) => OnPick.InvokeAsync(profile);
}
