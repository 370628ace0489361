using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Services;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Devices.DeviceCenter.Components.Pages;

public partial class Devices : ComponentBase, IDisposable
{
    /// <summary>
    /// Not read by the code shown here; it names which panel a row has open below the profile.
    /// </summary>
    private enum DeviceDetail { None, Editor, Setup, AgentOsSetup }

    /// The body under a profile row: provisioning phase, a hold by another
    /// process, the last probe, the connect error, the setup hint and the
    /// provider's instance report when expanded.
    private RenderFragment RowDetails(Profile p, bool busy, bool provisioned, ConnectError? error, RowSetup rowSetup) => builder =>
    {
        // The phase line always renders, even with no phase yet. SetKey on the profile id keeps
        // each row's component instance when rows are added, removed or reordered.
        builder.OpenComponent<ProvisionPhaseLine>(267);
        builder.AddComponentParameter(268, "Phase", Provisioning.PhaseFor(p.Id));
        builder.SetKey(p.Id);
        builder.CloseComponent();

        // Only provisioned machines can be held by another process, so an unprovisioned row never
        // asks the provider.
        if (provisioned && Provisioning.IsHeldElsewhere(p.Id))
        {
            builder.OpenComponent<BbAlert>(269);
            builder.AddComponentParameter(270, "Variant", AlertVariant.Info);
            builder.AddAttribute(271, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<BbAlertDescription>(272);
                alert.AddAttribute(273, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(274, "In use by another BridaVan process. Disconnect it there to use it here.")));
                alert.CloseComponent();
            }));
            builder.CloseComponent();
        }

        // With no probe recorded for the profile, the status line is left out entirely.
        if (_probes.TryGetValue(p.Id, out var probe))
        {
            builder.OpenElement(275, "div");
            builder.AddAttribute(276, "class", "text-xs font-mono");
            builder.OpenComponent<StatusMarker>(277);
            builder.AddComponentParameter(278, "Tone", probe.Ok ? StatusTone.Success : StatusTone.Danger);
            // The probe's own detail wins; otherwise the text falls back to reachable or
            // unreachable. For example "reachable · 14:05:09", with the time in 24-hour form.
            builder.AddComponentParameter(279, "Label", $"{probe.Detail ?? (probe.Ok ? "reachable" : "unreachable")} · {probe.At:HH:mm:ss}");
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (error is not null)
        {
            builder.OpenComponent<DismissibleAlert>(280);
            builder.AddComponentParameter(281, "Variant", AlertVariant.Warning);
            // The callback carries the profile id, so dismissing clears this row's error and no
            // other.
            builder.AddComponentParameter(282, "OnDismiss", EventCallback.Factory.Create(this, _loop.For<string>(p.Id, DismissConnectError)));
            builder.AddAttribute(283, "ChildContent", ConnectErrorContent(p, error));
            builder.CloseComponent();
        }

        // The hint needs all three: the machine is provisioned, its setup state is SetUp, and the
        // user has not dismissed it for this profile.
        if (provisioned && rowSetup is RowSetup.SetUp && !SetupHints.IsDismissed(p.Id))
        {
            builder.OpenComponent<DismissibleAlert>(364);
            builder.AddComponentParameter(365, "Variant", AlertVariant.Info);
            builder.AddComponentParameter(366, "Class", "bridavan-setup-hint");
            builder.AddComponentParameter(367, "OnDismiss", EventCallback.Factory.Create(this, _loop.For<string>(p.Id, DismissSetupHint)));
            builder.AddAttribute(368, "ChildContent", (RenderFragment)(hint =>
            {
                hint.AddMarkupContent(369, "Tooling not ready — click ");
                hint.AddMarkupContent(370, "<span class=\"font-medium\">Set up</span>.");
            }));
            builder.CloseComponent();
        }

        // Everything after this point is the provider report. A collapsed row stops here, so none
        // of its buttons or fields are built.
        if (!_expandedInstanceIds.Contains(p.Id))
            return;

        builder.OpenElement(371, "div");
        builder.AddAttribute(372, "class", "flex flex-col gap-1");

        builder.OpenElement(373, "div");
        builder.AddAttribute(374, "class", "flex items-center justify-between gap-2 pb-1");
        builder.AddMarkupContent(375, "<span class=\"text-xs font-medium\">As reported by the provider</span>");
        builder.OpenElement(376, "div");
        builder.AddAttribute(377, "class", "flex items-center gap-1");

        builder.OpenComponent<BbButton>(378);
        builder.AddComponentParameter(379, "Variant", ButtonVariant.Ghost);
        builder.AddComponentParameter(380, "Size", ButtonSize.IconSmall);
        // Re-reading is blocked while the row is busy. Hide stays usable, since it only collapses
        // the panel.
        builder.AddComponentParameter(381, "Disabled", busy);
        builder.AddComponentParameter(382, "title", "Re-read now");
        builder.AddComponentParameter(383, "AriaLabel", "Re-read now");
        builder.AddComponentParameter(384, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<string>(p.Id, RefreshInstanceAsync)));
        builder.AddAttribute(385, "ChildContent", (RenderFragment)(icon =>
        {
            icon.OpenComponent<LucideIcon>(386);
            icon.AddComponentParameter(387, "Name", "refresh-cw");
            icon.AddComponentParameter(388, "Size", 12);
            icon.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<BbButton>(390);
        builder.AddComponentParameter(391, "Variant", ButtonVariant.Ghost);
        builder.AddComponentParameter(392, "Size", ButtonSize.IconSmall);
        builder.AddComponentParameter(393, "title", "Hide");
        builder.AddComponentParameter(394, "AriaLabel", "Hide");
        builder.AddComponentParameter(395, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<string>(p.Id, HideMachine)));
        builder.AddAttribute(396, "ChildContent", (RenderFragment)(icon =>
        {
            icon.OpenComponent<LucideIcon>(397);
            icon.AddComponentParameter(398, "Name", "x");
            icon.AddComponentParameter(399, "Size", 12);
            icon.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();

        // A missing instance and an instance without detail both count as no report.
        var detail = Provisioning.InstanceFor(p.Id)?.Detail;
        if (detail is null)
        {
            builder.AddMarkupContent(400, "<div class=\"text-xs text-muted-foreground\">No report yet — the provider hasn't answered. Use ↻ to re-read.</div>");
        }
        else
        {
            builder.OpenElement(401, "dl");
            builder.AddAttribute(402, "class", "grid grid-cols-[10rem_minmax(0,1fr)] gap-x-2 gap-y-0.5 text-xs font-mono");
            // Every field is emitted with the same sequence numbers. The diff pairs them by
            // position, so a changed field order reuses the elements in place.
            foreach (var field in detail.Fields)
            {
                // The id combines profile and label, so copied state stays per row and per field.
                // Two fields with the same label share one copied mark.
                var copyId = $"{p.Id}:{field.Label}";
                // This shares a set with the fix copy, which is keyed by the bare profile id. The
                // colon form keeps the two kinds of entry apart.
                var copied = _copiedIds.Contains(copyId);

                builder.OpenElement(403, "dt");
                builder.AddAttribute(404, "class", "text-muted-foreground truncate");
                builder.AddContent(405, field.Label);
                builder.CloseElement();

                builder.OpenElement(407, "dd");
                builder.AddAttribute(408, "class", "group/field flex items-start gap-1 min-w-0");
                builder.OpenElement(409, "span");
                builder.AddAttribute(410, "class", "break-all");
                builder.AddContent(411, field.Value);
                builder.CloseElement();

                builder.OpenComponent<BbButton>(413);
                builder.AddComponentParameter(414, "Variant", ButtonVariant.Ghost);
                builder.AddComponentParameter(415, "Size", ButtonSize.IconSmall);
                builder.AddComponentParameter(416, "title", "Copy " + field.Label);
                builder.AddComponentParameter(417, "AriaLabel", "Copy " + field.Label);
                // The value is captured at render time, so a click copies exactly what is shown
                // even if the report changes before the click.
                builder.AddComponentParameter(418, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<(string, string)>((copyId, field.Value), CopyFieldAsync)));
                // The button stays invisible until the field is hovered or focused, and stays
                // visible while its copied check is showing.
                builder.AddComponentParameter(419, "Class", "shrink-0 transition-opacity focus-visible:opacity-100 " + (copied ? "opacity-100" : "opacity-0 group-hover/field:opacity-100"));
                builder.AddAttribute(420, "ChildContent", FieldCopyIcon(copied));
                builder.CloseComponent();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// A connect error: the missing-controller guidance, or the message with the
    /// replace-host offer and the copyable fix.
    private RenderFragment ConnectErrorContent(Profile p, ConnectError error) => builder =>
    {
        // A missing controller gets the install guidance in place of the raw message. No replace
        // offer or fix is shown, and the method returns early.
        if (error.ControllerNotFound)
        {
            builder.OpenElement(284, "div");
            builder.AddAttribute(285, "class", "flex-1 break-words leading-snug");
            builder.AddMarkupContent(286, "BridaVan Agent OS was not found on this machine. Install it from ");
            builder.OpenComponent<TextLink>(287);
            builder.AddComponentParameter(288, "Href", "https://docs.agentos.example/docs/agentos");
            builder.AddComponentParameter(289, "External", true);
            builder.AddAttribute(290, "ChildContent", AgentOsDocsLinkText);
            builder.CloseComponent();
            builder.AddMarkupContent(292, ", or set the BridaVan AgentOS path in ");
            builder.OpenComponent<TextLink>(293);
            builder.AddComponentParameter(294, "Href", "/settings");
            builder.AddAttribute(295, "ChildContent", SettingsLinkText);
            builder.CloseComponent();
            builder.AddMarkupContent(297, ". If it's already installed, start the BridaVan Agent OS app/service so it's running, then probe again.");
            builder.CloseElement();
            return;
        }

        builder.OpenElement(298, "div");
        builder.AddAttribute(299, "class", "flex-1 min-w-0");
        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "break-words leading-snug whitespace-pre-line");
        builder.AddContent(302, error.Message);
        builder.CloseElement();

        // Only the presence of an offer is checked here. ConfirmReplace is handed just the profile
        // id.
        if (ReplaceOffer(p) is not null)
        {
            builder.OpenElement(303, "div");
            builder.AddAttribute(304, "class", "mt-1.5 flex items-center gap-2");
            builder.OpenComponent<BbButton>(305);
            builder.AddComponentParameter(306, "Variant", ButtonVariant.Outline);
            builder.AddComponentParameter(307, "Size", ButtonSize.Small);
            builder.AddComponentParameter(308, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<string>(p.Id, ConfirmReplace)));
            builder.AddAttribute(309, "ChildContent", ReplaceButtonContent);
            builder.CloseComponent();
            builder.AddMarkupContent(316, "<span class=\"text-xs\">or fix what the report names and Start again</span>");
            builder.CloseElement();
        }

        // The fix block appears only when the error carries detail, and then it is either expanded
        // or collapsed behind a link.
        if (error.Detail is not null)
        {
            // Expansion is tracked per profile, so a new error on the same profile opens in
            // whatever state the user left it.
            if (_expandedDetails.Contains(p.Id))
            {
                builder.OpenElement(317, "div");
                builder.AddAttribute(318, "class", "mt-1.5 flex flex-col gap-1");
                builder.OpenElement(319, "div");
                builder.AddAttribute(320, "class", "flex items-center justify-between gap-2");
                builder.AddMarkupContent(321, "<span class=\"text-xs font-medium\">Copy and run in Terminal:</span>");
                builder.OpenComponent<BbButton>(322);
                builder.AddComponentParameter(323, "Variant", ButtonVariant.Outline);
                builder.AddComponentParameter(324, "Size", ButtonSize.Small);
                builder.AddComponentParameter(325, "Class", "shrink-0");
                // The copied mark is keyed by the bare profile id, which CopyFixContent checks to
                // show the confirmation.
                builder.AddComponentParameter(326, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<(string, string)>((p.Id, error.Detail), CopyErrorFixAsync)));
                builder.AddComponentParameter(327, "title", "Copy to clipboard");
                builder.AddAttribute(328, "ChildContent", CopyFixContent(p.Id));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(342, "pre");
                builder.AddAttribute(343, "class", "bridavan-evidence");
                // The pre element keeps the command's line breaks and spacing as text, so it can
                // be pasted exactly as shown.
                builder.AddContent(344, error.Detail);
                builder.CloseElement();

                builder.OpenComponent<BbButton>(346);
                builder.AddComponentParameter(347, "Variant", ButtonVariant.Link);
                builder.AddComponentParameter(348, "Size", ButtonSize.Small);
                builder.AddComponentParameter(349, "Class", "self-start px-0");
                builder.AddComponentParameter(350, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<string>(p.Id, CollapseDetails)));
                builder.AddAttribute(351, "ChildContent", HideFixText);
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<BbButton>(353);
                builder.AddComponentParameter(354, "Variant", ButtonVariant.Link);
                builder.AddComponentParameter(355, "Size", ButtonSize.Small);
                builder.AddComponentParameter(356, "Class", "mt-1 px-0");
                builder.AddComponentParameter(357, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<string>(p.Id, ExpandDetails)));
                builder.AddAttribute(358, "ChildContent", ShowFixText);
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
    };

    /// The copy-fix button's label, switching to a confirmation once copied.
    private RenderFragment CopyFixContent(string profileId) => builder =>
    {
        // The check appears only after a copy has put this profile id into the set.
        if (_copiedIds.Contains(profileId))
        {
            builder.OpenComponent<LucideIcon>(329);
            builder.AddComponentParameter(330, "Name", "check");
            builder.AddComponentParameter(331, "Size", 12);
            builder.AddComponentParameter(332, "Class", "mr-1");
            builder.CloseComponent();
            builder.AddMarkupContent(334, "<span>Copied!</span>");
            return;
        }

        builder.OpenComponent<LucideIcon>(335);
        builder.AddComponentParameter(336, "Name", "copy");
        builder.AddComponentParameter(337, "Size", 12);
        builder.AddComponentParameter(338, "Class", "mr-1");
        builder.CloseComponent();
        builder.AddMarkupContent(340, "<span>Copy</span>");
    };

    /// An instance operation's menu entry: its icon and label.
    private static RenderFragment OperationContent(InstanceOperation operation) => builder =>
    {
        builder.OpenComponent<LucideIcon>(197);
        builder.AddComponentParameter(198, "Name", operation.Icon);
        builder.AddComponentParameter(199, "Size", 14);
        builder.AddComponentParameter(200, "Class", "mr-2");
        builder.CloseComponent();
        builder.AddContent(201, operation.Label);
    };

    /// The copy icon beside a reported field; a tinted check once copied.
    private static RenderFragment FieldCopyIcon(bool copied) => builder =>
    {
        builder.OpenComponent<LucideIcon>(421);
        builder.AddComponentParameter(422, "Name", copied ? "check" : "copy");
        builder.AddComponentParameter(423, "Size", 12);
        // An empty class when not copied leaves the icon in the surrounding text colour.
        builder.AddComponentParameter(424, "Class", copied ? StatusTones.TextClass(StatusTone.Success) : "");
        builder.CloseComponent();
    };
}
