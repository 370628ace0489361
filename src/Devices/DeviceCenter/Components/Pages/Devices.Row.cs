using BridaVan.DesignSystem.Components;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.DeviceCenter.Components;
using BridaVan.Devices.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Devices.DeviceCenter.Components.Pages;

public partial class Devices
{
    /// <summary>
    /// Static fragments are shared by every row, so each render passes the same delegate instance.
    /// </summary>
    private static readonly RenderFragment AgentOsDocsLinkText = b => b.AddContent(0, "the AgentOS docs");
    private static readonly RenderFragment SettingsLinkText = b => b.AddContent(0, "Settings");
    private static readonly RenderFragment ReplaceButtonContent = b => b.AddContent(0, "Replace it");
    private static readonly RenderFragment HideFixText = b => b.AddContent(0, "Hide fix");
    private static readonly RenderFragment ShowFixText = b => b.AddContent(0, "Show fix");

    private sealed partial class DeviceRow
    {
        public void RenderStatus(RenderTreeBuilder builder)
        {
            builder.OpenComponent<StatusMarker>(0);
            builder.AddComponentParameter(1, "Tone", DeviceStatusDisplay.RowTone(State));
            builder.AddComponentParameter(2, "Label", DeviceDisplay.RowLabel(State, Launches));
            builder.CloseComponent();
        }

        /// <summary>Reconnect, restart, probe, the instance operations, then the primary action.</summary>
        public void RenderActions(RenderTreeBuilder builder)
        {
            // Each button keeps its own fixed sequence number, so the diff matches the same button
            // across renders when the conditional ones come and go.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex items-center gap-1.5");
            if (Reconnect) Button(builder, 2, "Reconnect", "refresh-cw", () => Page.ReconnectAsync(Profile), Busy, null);
            if (Restart) Button(builder, 3, "Restart controller", "rotate-ccw", () => Page.RestartControllerAsync(Profile), Busy, null);
            // A ProbeBlocked reason disables the probe and replaces its title as the tooltip.
            if (ProbeAction is { } probe) Button(builder, 4, "Probe", "activity", probe.Run, ProbeBlocked is not null || Busy, ProbeBlocked ?? probe.Title);
            foreach (var operation in Operations)
            {
                // Every operation gets its own region at 5, so the inner Button's sequence 0 never
                // clashes; the operations are matched by position, not by key.
                builder.OpenRegion(5);
                Button(builder, 0, operation.Label, "play", () => Page.PressOperationAsync((Profile, operation)), Busy, null);
                builder.CloseRegion();
            }
            // Delete ignores Busy; only a DeleteBlocked reason disables it.
            Button(builder, 6, "Delete", "trash-2", () => { Page.RequestDelete(Profile); return Task.CompletedTask; }, DeleteBlocked is not null, DeleteBlocked, ButtonVariant.Ghost);
            // While Busy, the primary stays enabled only when it is the one spinning.
            Button(builder, 7, Primary.Label, Primary.Icon, Primary.Run, Busy && !Primary.Spinning, Primary.Title, ButtonVariant.Default, Primary.Spinning);
            builder.CloseElement();
        }

        public void RenderDetails(RenderTreeBuilder builder) =>
            Page.RowDetails(Profile, Busy, Provisioned, Error, Setup)(builder);

        private void Button(RenderTreeBuilder builder, int seq, string label, string icon, Func<Task> run, bool disabled,
            string? tooltip, ButtonVariant variant = ButtonVariant.Outline, bool loading = false)
        {
            // The region gives this helper its own sequence numbers 0–7, independent of the seq
            // the caller passes.
            builder.OpenRegion(seq);
            builder.OpenComponent<BbButton>(0);
            builder.AddComponentParameter(1, "Variant", variant);
            builder.AddComponentParameter(2, "Size", ButtonSize.Small);
            builder.AddComponentParameter(3, "Disabled", disabled);
            builder.AddComponentParameter(4, "Loading", loading);
            builder.AddComponentParameter(5, "Tooltip", tooltip);
            // Page is the receiver, so the page re-renders after the click's task completes.
            builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(Page, run));
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<LucideIcon>(0);
                b.AddComponentParameter(1, "Name", icon);
                b.AddComponentParameter(2, "Size", 14);
                b.CloseComponent();
                b.AddContent(3, label);
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }
    }
}
