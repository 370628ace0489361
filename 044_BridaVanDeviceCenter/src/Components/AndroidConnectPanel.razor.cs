using BridaVan.DeviceManagement.Adb;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DeviceCenter.Components;

/// <summary>
/// The "plug in your phone" surface of the remote-device dialog. Lists the Android devices
/// <c>adb</c> can currently see on this computer and lets you connect a new one over Wi-Fi.
/// </summary>
public class AndroidConnectPanel : ComponentBase, IDisposable
{
    [Inject] private AdbService Adb { get; set; } = null!;

    private IReadOnlyList<AdbDeviceInfo> _devices = [];
    private string _wirelessTarget = "";

    private bool _available;
    private bool _checked;
    private bool _refreshing;
    private bool _busy;
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-span-2 rounded-md border border-border p-3 space-y-2.5");

        RenderHeader(builder);
        RenderDevices(builder);

        // _available stays false until the probe completes, so the Wi-Fi form also stays hidden
        // while checking.
        if (_available)
        {
            RenderWirelessForm(builder);
        }

        if (_error != null)
        {
            // Sequence numbers are fixed per call site, not render order, so this block can use
            // 55–57 even though it renders after the wireless form.
            builder.OpenElement(55, "p");
            builder.AddAttribute(56, "class", "text-xs text-rose-600");
            builder.AddContent(57, _error);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex items-center gap-2");
        builder.AddMarkupContent(4, "<span class=\"text-xs font-medium\">Phones connected to this computer</span>");

        if (_available)
        {
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "type", "button");
            builder.AddAttribute(7, "title", "Rescan");
            builder.AddAttribute(8, "aria-label", "Rescan for phones");
            // Disabled while scanning, and the spinner class below animates the icon for the same
            // period.
            builder.AddAttribute(9, "disabled", _refreshing);
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
            builder.AddAttribute(11, "class", "p-1 rounded-md text-muted-foreground hover:bg-muted disabled:opacity-50");

            builder.OpenComponent<LucideIcon>(12);
            builder.AddComponentParameter(13, "Name", "refresh-cw");
            builder.AddComponentParameter(14, "Size", 12);
            builder.AddComponentParameter(15, "Class", _refreshing ? "animate-spin" : "");
            builder.CloseComponent();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderDevices(RenderTreeBuilder builder)
    {
        if (!_checked)
        {
            builder.AddMarkupContent(16, "<p class=\"text-xs text-muted-foreground\">Looking…</p>");
            return;
        }

        if (!_available)
        {
            builder.AddMarkupContent(17,
                "<p class=\"text-xs text-muted-foreground leading-relaxed\">" +
                "This computer can't talk to Android devices yet — it needs Google's " +
                "<span class=\"font-mono\">adb</span> tool. Install the Android platform-tools, " +
                "then reopen this dialog. You can still create an emulator below." +
                "</p>");
            return;
        }

        if (_devices.Count == 0)
        {
            builder.AddMarkupContent(18,
                "<p class=\"text-xs text-muted-foreground leading-relaxed\">" +
                "No phone found. Connect one with a USB cable and turn on " +
                "<span class=\"font-medium\">USB debugging</span> in its developer settings — " +
                "the phone will ask you to allow this computer, and you have to accept on " +
                "the phone. Then hit rescan." +
                "</p>");
            return;
        }

        builder.OpenElement(19, "ul");
        builder.AddAttribute(20, "class", "space-y-1");
        foreach (var device in _devices)
        {
            builder.OpenElement(21, "li");
            builder.AddAttribute(22, "class", "flex items-center gap-2 text-xs");

            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "inline-flex h-1.5 w-1.5 shrink-0 rounded-full " + DotClass(device.State));
            builder.CloseElement();

            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "class", "font-medium truncate");
            builder.AddContent(28, device.DisplayName);
            builder.CloseElement();

            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "font-mono text-muted-foreground truncate");
            builder.AddContent(32, device.Serial);
            builder.CloseElement();

            // Any state other than Device (ready) gets a hint span. States without a Hint text
            // render an empty span.
            if (device.State != AdbDeviceState.Device)
            {
                builder.OpenElement(33, "span");
                builder.AddAttribute(34, "class", "ml-auto text-amber-600 shrink-0");
                builder.AddContent(35, Hint(device.State));
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(37,
            "<p class=\"text-xs text-muted-foreground\">" +
            "Close this dialog and use <span class=\"font-medium\">Add as device</span> next to the " +
            "phone in the list to start testing on it." +
            "</p>");
    }

    private void RenderWirelessForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "flex items-center gap-2 pt-0.5");

        builder.OpenElement(40, "input");
        builder.AddAttribute(41, "class",
            "h-8 flex-1 min-w-0 rounded-md border border-input bg-background px-2 text-xs font-mono " +
            "placeholder:font-sans focus:outline-none focus:border-ring");
        builder.AddAttribute(42, "placeholder", "Or over Wi-Fi: 192.168.1.20:5555");
        builder.AddAttribute(43, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this,
            e => e.Key == "Enter" ? ConnectWirelessAsync() : Task.CompletedTask));
        builder.AddAttribute(44, "value", BindConverter.FormatValue(_wirelessTarget));
        builder.AddAttribute(45, "oninput", EventCallback.Factory.CreateBinder(this,
            value => _wirelessTarget = value, _wirelessTarget));
        // Marks oninput as the handler that updates "value", so a re-render does not overwrite
        // text the user is still typing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenComponent<BbButton>(47);
        builder.AddComponentParameter(48, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(49, "Size", ButtonSize.Small);
        builder.AddComponentParameter(50, "Type", ButtonType.Button);
        builder.AddComponentParameter(51, "Disabled", _busy || string.IsNullOrWhiteSpace(_wirelessTarget));
        builder.AddComponentParameter(52, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectWirelessAsync));
        builder.AddAttribute(53, "ChildContent", (RenderFragment)(content => content.AddContent(54, "Connect")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        _available = await Adb.IsAvailableAsync();
        // _checked flips only after the availability probe, so "Looking…" shows until adb has
        // answered. Devices are listed only when adb is present.
        _checked = true;
        if (_available)
        {
            await RefreshAsync();
        }
    }

    /// <summary>
    /// Re-entry guard: a rescan while one is in flight returns at once, including the one triggered
    /// after a wireless connect, so list results never overlap.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        _error = null;
        try
        {
            _devices = await Adb.ListDevicesAsync();
        }
        catch (Exception ex)
        {
            // On failure the previous device list stays on screen; only the error text changes.
            _error = ex.Message;
        }
        finally
        {
            _refreshing = false;
        }
    }

    private async Task ConnectWirelessAsync()
    {
        var target = _wirelessTarget.Trim();
        // The Enter key reaches this path even when the Connect button is disabled, so emptiness
        // and busy state are checked again here. Whitespace-only input counts as empty, matching
        // the button's IsNullOrWhiteSpace rule.
        if (_busy || target.Length == 0)
        {
            return;
        }

        _busy = true;
        _error = null;
        try
        {
            var (success, message) = await Adb.ConnectAsync(target);
            if (!success)
            {
                // A refused connect keeps the typed address so it can be corrected and retried.
                _error = message;
                return;
            }

            // The field is cleared only after a successful connect. The rescan then picks up the
            // new device, and any rescan error replaces the cleared one.
            _wirelessTarget = "";
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Device (ready) is green and Unauthorized amber. Offline and every other state share the muted dot.
    /// </summary>
    private static string DotClass(AdbDeviceState state)
        => state switch
        {
            AdbDeviceState.Device => "bg-emerald-500",
            AdbDeviceState.Unauthorized => "bg-amber-500",
            _ => "bg-muted-foreground/40",
        };

    private static string Hint(AdbDeviceState state)
        => state switch
        {
            AdbDeviceState.Offline => "offline — wake it up",
            AdbDeviceState.Unauthorized => "accept the prompt on the phone",
            _ => "",
        };

    public void Dispose()
    {
    }
}
