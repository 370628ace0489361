using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Imaging;
using BridaVan.Operations.Run.Engine.Totp;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using BridaVan.Shared;
using BridaVan.Shared.Secrets;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// Adds one TOTP enrolment — a name, the setup key, and an optional
/// description — to this machine's secret store. The key is never written
/// into the project and never handed to the agent; only the six-digit code
/// it produces is.
/// </summary>
public class TotpAddDialog : ComponentBase
{
    /// <summary>
    /// 12 * 1024 * 1024 = 12,582,912 bytes, the 12 MB named in the size error; the same cap also
    /// bounds the read itself.
    /// </summary>
    private const long MaxImageBytes = 12 * ByteUnits.BytesPerMegabyte;

    private string _name = "";
    private string _setupKey = "";
    private string _description = "";
    private string? _error;
    private bool _scanning;
    private bool _wasOpen;

    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private ProjectManager Project { get; set; } = null!;
    [Inject] private ISecretStore Secrets { get; set; } = null!;

    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback OnAdded { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // When closed the dialog renders nothing, so the field values are not in the page at all.
        if (!Open)
        {
            return;
        }

        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "fixed inset-0 z-50 flex items-center justify-center bg-black/40 backdrop-blur-sm");
        __builder.AddAttribute(2, "role", "dialog");
        __builder.AddAttribute(3, "aria-modal", "true");
        __builder.AddAttribute(4, "tabindex", "-1");
        // A click on the backdrop cancels; the panel stops click propagation so clicks inside it
        // do not reach here.
        __builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        __builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) =>
        {
            if (e.Key == "Escape")
            {
                // Fire-and-forget: the key handler returns without waiting for the parent to close
                // the dialog.
                _ = OnCancel.InvokeAsync();
            }
        }));
        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "w-full max-w-md mx-4 rounded-lg border bg-card shadow-xl flex flex-col");
        __builder.AddAttribute(9, "style", "max-height: 85vh");
        __builder.AddEventStopPropagationAttribute(10, "onclick", true);
        __builder.OpenElement(11, "header");
        __builder.AddAttribute(12, "class", "px-5 py-3 border-b flex items-center gap-2 shrink-0");
        __builder.OpenComponent<LucideIcon>(13);
        __builder.AddComponentParameter(14, "Name", "shield-check");
        __builder.AddComponentParameter(15, "Size", 16);
        __builder.AddComponentParameter(16, "Class", "text-muted-foreground");
        __builder.CloseComponent();
        __builder.AddMarkupContent(17, "\n                ");
        __builder.AddMarkupContent(18, "<h2 class=\"text-base font-semibold\">Add authenticator</h2>");
        __builder.CloseElement();
        // Without secure storage no form is shown at all, so a setup key cannot be typed on a host
        // that has nowhere safe to keep it.
        if (!Secrets.IsAvailable)
        {
            __builder.AddMarkupContent(19, "<div class=\"px-5 py-4 space-y-3 text-sm leading-relaxed\"><p>\n                        This host has no secure storage, so there is nowhere to keep a setup key.\n                    </p>\n                    <p class=\"text-muted-foreground\">\n                        A setup key is not a password you can rotate cheaply: whoever holds it can\n                        produce valid codes for as long as the enrolment lives. Writing it into the\n                        project, where it would be committed, is the one thing this must never do —\n                        so on this host it is not offered rather than done badly.\n                    </p>\n                    <p class=\"text-muted-foreground\">\n                        Add it in <strong>BridaVan Desktop</strong>, which stores it in the machine's\n                        keychain. The authenticator then travels with the project for everyone who\n                        opens it there.\n                    </p></div>\n                ");
            __builder.OpenElement(20, "footer");
            __builder.AddAttribute(21, "class", "flex items-center justify-end gap-2 px-5 py-3 border-t shrink-0");
            __builder.OpenComponent<BbButton>(22);
            __builder.AddComponentParameter(23, "Variant", (BlazorBlueprint.Components.ButtonVariant)(2));
            __builder.AddComponentParameter(24, "Size", (BlazorBlueprint.Components.ButtonSize)(0));
            __builder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
            __builder.AddAttribute(26, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.AddMarkupContent(27, "\n                        Close\n                    ");
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(28, "form");
            __builder.AddAttribute(29, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SaveAsync));
            // Stops the browser's own form submission so only SaveAsync runs, and Enter in a field
            // saves.
            __builder.AddEventPreventDefaultAttribute(30, "onsubmit", true);
            __builder.AddAttribute(31, "class", "px-5 py-4 space-y-3");
            __builder.AddAttribute(32, "style", "overflow-y: auto");

            __builder.OpenElement(33, "label");
            __builder.AddAttribute(34, "class", "flex flex-col gap-1");
            __builder.AddMarkupContent(35, "<span class=\"text-xs font-medium text-muted-foreground\">Name</span>\n                        ");
            __builder.OpenElement(36, "input");
            __builder.AddAttribute(37, "type", "text");
            __builder.AddAttribute(38, "value", _name);
            __builder.AddAttribute(39, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => _name = e.Value?.ToString() ?? ""));
            __builder.AddAttribute(40, "class", "h-9 px-2.5 text-sm border border-input rounded-md bg-background text-foreground outline-none focus:border-ring focus:ring-2 focus:ring-ring/20 transition-colors font-mono");
            __builder.AddAttribute(41, "placeholder", "admin");
            __builder.AddAttribute(42, "aria-label", "Authenticator name");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(43, "\n\n                    ");

            __builder.OpenElement(44, "label");
            __builder.AddAttribute(45, "class", "flex flex-col gap-1");
            __builder.AddMarkupContent(46, "<span class=\"text-xs font-medium text-muted-foreground\">Setup key</span>\n                        ");
            __builder.OpenElement(47, "input");
            // A password field with autocomplete off keeps the key hidden on screen and out of the
            // browser's saved form values.
            __builder.AddAttribute(48, "type", "password");
            __builder.AddAttribute(49, "autocomplete", "off");
            __builder.AddAttribute(50, "value", _setupKey);
            __builder.AddAttribute(51, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => _setupKey = e.Value?.ToString() ?? ""));
            __builder.AddAttribute(52, "class", "h-9 px-2.5 text-sm border border-input rounded-md bg-background text-foreground outline-none focus:border-ring focus:ring-2 focus:ring-ring/20 transition-colors font-mono");
            __builder.AddAttribute(53, "placeholder", "JBSWY3DPEHPK3PXP");
            __builder.AddAttribute(54, "aria-label", "Setup key");
            __builder.CloseElement();
            __builder.AddMarkupContent(55, "\n                        ");
            __builder.AddMarkupContent(56, "<span class=\"text-[11px] text-muted-foreground\">\n                            The site shows it beside the QR code, as <em>manual entry key</em> or\n                            <em>can't scan the QR code?</em>. Spacing and dashes do not matter.\n                        </span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(57, "\n\n                    ");
            __builder.AddMarkupContent(58, "<div class=\"flex items-center gap-2 py-1\"><div class=\"h-px flex-1 bg-border\"></div>\n                        <span class=\"text-[11px] text-muted-foreground\">or read it from the QR code</span>\n                        <div class=\"h-px flex-1 bg-border\"></div></div>\n\n                    ");

            __builder.OpenElement(59, "label");
            __builder.AddAttribute(60, "class", "flex items-center gap-2 px-3 py-2.5 rounded-md border border-dashed border-input hover:bg-muted/30 transition-colors cursor-pointer");
            __builder.OpenComponent<LucideIcon>(61);
            __builder.AddComponentParameter(62, "Name", "image-up");
            __builder.AddComponentParameter(63, "Size", 15);
            __builder.AddComponentParameter(64, "Class", "text-muted-foreground shrink-0");
            __builder.CloseComponent();
            __builder.AddMarkupContent(65, "\n                        ");
            __builder.OpenElement(66, "span");
            __builder.AddAttribute(67, "class", "text-sm text-muted-foreground");
            // Shows progress while a screenshot is being read; _scanning is cleared in
            // ReadQrAsync's finally.
            __builder.AddContent(68, _scanning ? "Reading…" : "Upload a screenshot of the QR code");
            __builder.CloseElement();
            __builder.AddMarkupContent(69, "\n                        ");
            __builder.OpenComponent<InputFile>(70);
            __builder.AddComponentParameter(71, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, ReadQrAsync));
            __builder.AddComponentParameter(72, "accept", "image/png,image/jpeg");
            __builder.AddComponentParameter(73, "class", "hidden");
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(74, "\n\n                    ");

            __builder.OpenElement(75, "label");
            __builder.AddAttribute(76, "class", "flex flex-col gap-1");
            __builder.AddMarkupContent(77, "<span class=\"text-xs font-medium text-muted-foreground\">Description (optional)</span>\n                        ");
            __builder.OpenElement(78, "input");
            __builder.AddAttribute(79, "type", "text");
            __builder.AddAttribute(80, "value", _description);
            __builder.AddAttribute(81, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => _description = e.Value?.ToString() ?? ""));
            __builder.AddAttribute(82, "class", "h-9 px-2.5 text-sm border border-input rounded-md bg-background text-foreground outline-none focus:border-ring focus:ring-2 focus:ring-ring/20 transition-colors");
            __builder.AddAttribute(83, "placeholder", "Vendor portal, admin account");
            __builder.AddAttribute(84, "aria-label", "Description");
            __builder.CloseElement();
            __builder.CloseElement();

            if (!string.IsNullOrEmpty(_error))
            {
                __builder.OpenComponent<InlineWarning>(85);
                __builder.AddAttribute(86, "ChildContent", (RenderFragment)((__builder2) =>
                {
                    __builder2.AddContent(87, _error);
                }
                ));
                __builder.CloseComponent();
            }

            __builder.AddMarkupContent(88, "<p class=\"text-[11px] text-muted-foreground leading-relaxed\">\n                        The key is kept in this machine's secret store. It is never written into the\n                        project and never given to the agent — only the six-digit code it produces.\n                    </p>\n\n                    ");
            __builder.OpenElement(89, "footer");
            __builder.AddAttribute(90, "class", "flex items-center justify-end gap-2 pt-1");
            __builder.OpenComponent<BbButton>(91);
            __builder.AddComponentParameter(92, "Variant", (BlazorBlueprint.Components.ButtonVariant)(2));
            __builder.AddComponentParameter(93, "Size", (BlazorBlueprint.Components.ButtonSize)(0));
            __builder.AddComponentParameter(94, "Type", (BlazorBlueprint.Components.ButtonType)(2));
            __builder.AddComponentParameter(95, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
            __builder.AddAttribute(96, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.AddContent(97, "Cancel");
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(98, "\n                        ");
            __builder.OpenComponent<BbButton>(99);
            __builder.AddComponentParameter(100, "Variant", (BlazorBlueprint.Components.ButtonVariant)(0));
            __builder.AddComponentParameter(101, "Size", (BlazorBlueprint.Components.ButtonSize)(0));
            __builder.AddComponentParameter(102, "Type", (BlazorBlueprint.Components.ButtonType)(0));
            __builder.AddAttribute(103, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.OpenComponent<LucideIcon>(104);
                __builder2.AddComponentParameter(105, "Name", "check");
                __builder2.AddComponentParameter(106, "Size", 13);
                __builder2.AddComponentParameter(107, "Class", "mr-1.5");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(108, "\n                            Add authenticator\n                        ");
            }
            ));
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Fields are cleared only on the closed-to-open change, not on every parameter update, so a
    /// re-render of the parent while the dialog is open keeps what was typed.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Open && !_wasOpen)
        {
            // Fresh fields each time the dialog opens — a setup key from
            // the previous enrolment must never ride along by accident.
            _name = "";
            _setupKey = "";
            _description = "";
            _error = null;
            _scanning = false;
        }
        // Records the current state so the next open is seen as a change from closed.
        _wasOpen = Open;
    }

    /// <summary>
    /// Reads a screenshot of the QR code and fills in the setup key, so a
    /// human can go from picture to saved authenticator without ever
    /// transcribing the key.
    /// </summary>
    private async Task ReadQrAsync(InputFileChangeEventArgs e)
    {
        // The size check runs before any bytes are read, so an oversized file is refused without
        // loading it.
        _error = null;
        _scanning = true;
        try
        {
            var file = e.File;
            if (file.Size > MaxImageBytes)
            {
                _error = "That image is larger than 12 MB — a screenshot of the QR code is enough.";
                return;
            }

            // The cap is passed again so the read is bounded even if the reported size differs
            // from the stream.
            var bytes = await BrowserFiles.ReadAllBytesAsync(file, MaxImageBytes);
            // Null means no QR code was found; it is kept apart from an unparsable payload so each
            // gets its own message.
            var payload = QrImages.Decode(bytes);
            if (payload is null)
            {
                _error =
                    "No QR code found in that image. Crop it tighter around the code, "
                    + "or type the setup key instead.";
                return;
            }

            // The QR content must be an otpauth enrolment URI; any other QR payload is refused
            // here.
            var parsed = OtpAuthUri.Parse(payload);
            if (parsed is null)
            {
                _error = "That QR code is not an authenticator enrolment code.";
                return;
            }

            _setupKey = parsed.SetupKey;
            // The name suggested by the QR code is used only when the field is empty, so a name
            // already typed is never overwritten.
            if (_name.Length == 0) _name = parsed.SuggestedName;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            _error = "Could not read that image: " + ex.Message;
        }
        finally
        {
            _scanning = false;
        }
    }

    private async Task SaveAsync()
    {
        _error = null;

        // The trimmed name is what is checked and stored, so names differing only in surrounding
        // spaces count as the same.
        var name = _name.Trim();
        if (name.Length == 0)
        {
            _error = "Name is required.";
            return;
        }
        // The name must be valid as a secret reference, since the message says a secret is
        // referenced as ${NAME}.
        if (!SecretNames.IsValid(name))
        {
            _error =
                "Names may contain letters, digits, underscores and dots, and must not "
                + "start with a digit or a dot (a secret is referenced as ${NAME}).";
            return;
        }
        // An empty or whitespace key gets a prompt to enter one; any other unusable key gets the
        // re-copy message.
        if (!TotpCodes.IsUsableSetupKey(_setupKey))
        {
            _error =
                _setupKey.Trim().Length == 0
                    ? "Enter the setup key, or upload a screenshot of the QR code."
                    : "That is not a usable setup key. Re-copy the manual entry key "
                    + "from the site's two-factor setup.";
            return;
        }

        try
        {
            var existing = await Secrets.ListAsync();
            // Duplicates are matched case-insensitively, so "Admin" is refused when "admin"
            // exists; nothing already stored is overwritten.
            if (existing.Any(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                _error = name + " is already in use. Remove it first, or pick another name.";
                return;
            }

            // The key is stored trimmed; the hint says spacing and dashes inside the key do not
            // matter.
            await Secrets.SetTotpAsync(name, _setupKey.Trim(), _description.Trim());
            // The key is cleared from memory once stored, so the dialog no longer holds it.
            _setupKey = "";

            // Using an authenticator is the whole point of having one, so
            // turn the tool on unless this project already said otherwise.
            var project = Project.Current;
            // With no open project the secret is still saved but no tool setting is changed.
            if (project != null)
            {
                // Only enables read_mfa_code when the project has not already turned it on or off,
                // so a project that switched it off stays off.
                ToolsConfig.EnableUnlessDecided(project.FullPath, "read_mfa_code");
            }

            Toast.Success("Authenticator " + name + " added");
            // OnAdded runs only after a successful store; on any failure the dialog stays open
            // with the error shown.
            await OnAdded.InvokeAsync();
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            // A tolerated failure from listing or storing is shown as the error; _setupKey is
            // cleared only once storing succeeds, so after a store failure the key is still in the
            // field to retry.
            _error = ex.Message;
        }
    }
}
