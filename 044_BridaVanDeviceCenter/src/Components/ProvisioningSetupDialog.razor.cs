using BridaVan.Drivers.Provisioning;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace BridaVan.DeviceCenter.Components;

/// <summary>
/// Modal that walks a user through getting a provider's prerequisites in place:
/// shows exactly what <see cref="ProviderReadiness.Reason"/> says is missing,
/// the manual <see cref="ProviderReadiness.Steps"/>, and — when the provider can
/// install automatically — an in-app install button with live progress. After an
/// install, it re-probes so the parent page's Start button flips to enabled.
/// </summary>
public class ProvisioningSetupDialog : ComponentBase {
    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }
    [Parameter] public string? Title { get; set; }

    /// <summary>Human name of the provider (e.g. "Android"), used in the default title.</summary>
    [Parameter] public string ProfileName { get; set; } = "";

    /// <summary>The initial probe result the dialog shows until the user re-checks.</summary>
    [Parameter] public ProviderReadiness? Readiness { get; set; }

    /// <summary>
    /// Re-checks readiness on demand (after the user installs something by hand, say).
    /// Optional: when null the dialog only ever shows <see cref="Readiness"/>.
    /// </summary>
    [Parameter] public Func<Task<ProviderReadiness>>? Probe { get; set; }

    /// <summary>
    /// Runs the one-click install, or null when the provider can't — the dialog then
    /// shows no install button. The dialog awaits this and, on completion (success
    /// or failure), re-probes to refresh the readiness banner.
    /// </summary>
    [Parameter] public Func<IProgress<ProvisionProgress>, Task<bool>>? Install { get; set; }

    [Inject] private ToastService ToastService { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    private ProviderReadiness? _current;
    private bool _rechecking;
    private bool _wasOpen;

    private ElementReference _overlay;
    private bool _overlayFocused;

    private bool _installing;
    private ProvisionProgress? _installPhase;
    private string? _installError;
    private bool _showManual;

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        // When closed, nothing is rendered, but field state such as _showManual and _installError
        // survives until the next opening.
        if (!Open) return;

        // Overlay: clicking outside or pressing Escape closes the dialog.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fixed inset-0 z-50 flex items-center justify-center bg-black/40 backdrop-blur-sm");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        // A tabindex of -1 makes the overlay focusable from script without adding it to the Tab
        // order.
        builder.AddAttribute(4, "tabindex", "-1");
        // A click that reaches the overlay itself, meaning outside the panel, closes the dialog.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, async (KeyboardEventArgs e) => {
            if (e.Key == "Escape") await Close();
        }));
        // Capture the overlay element so OnAfterRenderAsync can move focus to it.
        builder.AddElementReferenceCapture(7, reference => _overlay = reference);

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "w-full max-w-lg mx-4 rounded-lg border bg-card shadow-xl flex flex-col max-h-[80vh]");
        // Stop clicks inside the panel from bubbling to the overlay, which would otherwise close
        // the dialog.
        builder.AddEventStopPropagationAttribute(10, "onclick", true);

        // Header
        builder.OpenElement(11, "header");
        builder.AddAttribute(12, "class", "px-5 py-3 border-b flex items-center gap-2");
        builder.OpenComponent<LucideIcon>(13);
        builder.AddComponentParameter(14, "Name", "wrench");
        builder.AddComponentParameter(15, "Size", 16);
        builder.AddComponentParameter(16, "Class", "text-muted-foreground");
        builder.CloseComponent();
        builder.AddMarkupContent(17, "\n                ");
        builder.OpenElement(18, "h2");
        builder.AddAttribute(19, "class", "text-base font-semibold");
        // An explicit Title wins. Otherwise the title is built from ProfileName, for example "Set
        // up Android".
        builder.AddContent(20, Title ?? "Set up " + ProfileName);
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n                ");
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "type", "button");
        builder.AddAttribute(24, "class", "ml-auto p-1 rounded-md hover:bg-muted");
        builder.AddAttribute(25, "aria-label", "Close");
        builder.AddAttribute(26, "title", "Close");
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.OpenComponent<LucideIcon>(28);
        builder.AddComponentParameter(29, "Name", "x");
        builder.AddComponentParameter(30, "Size", 14);
        builder.AddComponentParameter(31, "Class", "text-muted-foreground");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n\n            ");

        // Body
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "px-5 py-4 space-y-3 text-sm overflow-y-auto");
        // A ready result hides the step list, the manual toggle and the install block; only the
        // success banner and footer remain.
        if (_current is { Available: true }) {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "flex items-center gap-2 rounded-md border border-emerald-300 bg-emerald-50 px-3 py-2 text-emerald-800");
            builder.OpenComponent<LucideIcon>(37);
            builder.AddComponentParameter(38, "Name", "circle-check");
            builder.AddComponentParameter(39, "Size", 15);
            builder.AddComponentParameter(40, "Class", "shrink-0");
            builder.CloseComponent();
            builder.AddMarkupContent(41, "\n                        ");
            builder.AddMarkupContent(42, "<span>Ready — close this and click <span class=\"font-medium\">Start</span>.</span>");
            builder.CloseElement();
        } else {
            var plannedSteps = _current?.Steps;
            // With at least one step, the planned-step list replaces the Reason text. An empty or
            // null list falls through to Reason.
            if (plannedSteps is { Count: > 0 }) {
                builder.AddMarkupContent(43, "<p class=\"text-xs font-medium\">When you press the button, this happens:</p>\n                        ");
                builder.OpenElement(44, "ul");
                builder.AddAttribute(45, "class", "flex flex-col gap-1.5");
                foreach (var planned in plannedSteps) {
                    // Sequence numbers are fixed per source position, not per item. Blazor diffs
                    // loop items by these constants, so they must not be computed from the index.
                    builder.OpenElement(46, "li");
                    builder.AddAttribute(47, "class", "flex items-center gap-2 text-xs");
                    builder.OpenComponent<LucideIcon>(48);
                    builder.AddComponentParameter(49, "Name", planned.Done ? "circle-check" : "circle-arrow-right");
                    builder.AddComponentParameter(50, "Size", 14);
                    builder.AddComponentParameter(51, "Class", planned.Done ? "text-emerald-600 shrink-0" : "text-sky-600 shrink-0");
                    builder.CloseComponent();
                    builder.AddMarkupContent(52, "\n                                    ");
                    builder.OpenElement(53, "span");
                    builder.AddAttribute(54, "class", planned.Done ? "opacity-60" : "");
                    builder.AddContent(55, planned.Label);
                    builder.CloseElement();
                    builder.AddMarkupContent(56, "\n                                    ");
                    builder.OpenElement(57, "span");
                    builder.AddAttribute(58, "class", "ml-auto shrink-0 text-muted-foreground");
                    builder.AddContent(59, planned.Done ? "already present" : "will be set up");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            } else {
                builder.OpenElement(60, "p");
                builder.AddAttribute(61, "class", "text-xs text-muted-foreground");
                // A null _current, with no readiness yet, shows the placeholder text instead of a
                // reason.
                builder.AddContent(62, _current?.Reason ?? "Checking prerequisites…");
                builder.CloseElement();
            }

            builder.OpenElement(63, "button");
            builder.AddAttribute(64, "type", "button");
            builder.AddAttribute(65, "class", "text-[11px] text-muted-foreground underline underline-offset-2");
            builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showManual = !_showManual; }));
            builder.AddContent(67, _showManual ? "Hide manual steps" : "Prefer to set it up yourself? Show the manual steps");
            builder.CloseElement();

            // The manual section reuses the same Steps list as the summary above; it is only shown
            // while toggled on.
            var manualSteps = _showManual ? _current?.Steps : null;
            if (manualSteps is { Count: > 0 }) {
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "rounded-md border bg-muted/20 px-4 py-3");
                builder.AddMarkupContent(70, "<p class=\"text-xs font-semibold mb-3\">Manual setup</p>\n                            ");
                builder.OpenElement(71, "ol");
                builder.AddAttribute(72, "class", "flex flex-col gap-4");
                var number = 0;
                foreach (var step in manualSteps) {
                    // Numbering counts every step, including done ones, so positions stay stable.
                    // With steps 1 and 2 done, the first pending step still shows "3".
                    number++;
                    builder.OpenElement(73, "li");
                    builder.AddAttribute(74, "class", "flex gap-3");

                    builder.OpenElement(75, "span");
                    builder.AddAttribute(76, "class", "mt-0.5 shrink-0 inline-flex h-5 w-5 items-center justify-center rounded-full text-[11px] font-semibold\n                                                     "
                        + (step.Done ? "bg-emerald-100 text-emerald-700" : "bg-primary/10 text-primary"));
                    // Done steps show a check mark instead of their number.
                    if (step.Done) {
                        builder.OpenComponent<LucideIcon>(77);
                        builder.AddComponentParameter(78, "Name", "check");
                        builder.AddComponentParameter(79, "Size", 12);
                        builder.CloseComponent();
                    } else {
                        builder.AddContent(80, number);
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(81, "\n                                        ");

                    builder.OpenElement(82, "div");
                    builder.AddAttribute(83, "class", "flex-1 min-w-0 flex flex-col gap-1");
                    builder.OpenElement(84, "div");
                    builder.AddAttribute(85, "class", "flex items-center gap-2");
                    builder.OpenElement(86, "span");
                    builder.AddAttribute(87, "class", "text-sm font-medium " + (step.Done ? "text-muted-foreground line-through" : ""));
                    builder.AddContent(88, step.Label);
                    builder.CloseElement();
                    if (step.Done) {
                        builder.AddMarkupContent(89, "<span class=\"text-[11px] uppercase tracking-wider text-emerald-600\">done</span>");
                    }
                    if (!string.IsNullOrEmpty(step.Url)) {
                        builder.OpenElement(90, "a");
                        builder.AddAttribute(91, "href", step.Url);
                        builder.AddAttribute(92, "target", "_blank");
                        builder.AddAttribute(93, "rel", "noreferrer");
                        builder.AddAttribute(94, "class", "ml-auto text-xs text-primary underline underline-offset-2");
                        // A step with a URL but no LinkLabel falls back to the text "docs".
                        builder.AddContent(95, step.LinkLabel ?? "docs");
                        builder.AddMarkupContent(96, " ↗");
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    // Detail and Command are hidden for done steps, since there is nothing left to
                    // run.
                    if (!step.Done && !string.IsNullOrEmpty(step.Detail)) {
                        builder.OpenElement(97, "p");
                        builder.AddAttribute(98, "class", "text-xs text-muted-foreground leading-relaxed");
                        builder.AddContent(99, step.Detail);
                        builder.CloseElement();
                    }
                    if (!step.Done && !string.IsNullOrEmpty(step.Command)) {
                        builder.OpenElement(100, "div");
                        builder.AddAttribute(101, "class", "flex items-center gap-1.5");
                        builder.OpenElement(102, "code");
                        builder.AddAttribute(103, "class", "flex-1 font-mono text-[11px] bg-background border rounded px-2 py-1 break-all");
                        builder.AddContent(104, step.Command);
                        builder.CloseElement();
                        builder.AddMarkupContent(105, "\n                                                    ");
                        builder.OpenElement(106, "button");
                        builder.AddAttribute(107, "type", "button");
                        builder.AddAttribute(108, "title", "Copy");
                        builder.AddAttribute(109, "aria-label", "Copy");
                        // The foreach variable is fresh per iteration, so each Copy button copies
                        // its own step's command.
                        builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Copy(step.Command)));
                        builder.AddAttribute(111, "class", "shrink-0 p-1 rounded-md hover:bg-muted");
                        builder.OpenComponent<LucideIcon>(112);
                        builder.AddComponentParameter(113, "Name", "copy");
                        builder.AddComponentParameter(114, "Size", 13);
                        builder.AddComponentParameter(115, "Class", "text-muted-foreground");
                        builder.CloseComponent();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        // Automatic install
        if (_current is { Available: false, CanInstallPackages: true } && Install is not null) {
            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "px-5 pb-3 flex flex-col gap-1.5");
            if (_installing) {
                builder.OpenElement(118, "div");
                builder.AddAttribute(119, "class", "flex flex-col gap-1.5 rounded-md border border-sky-300 bg-sky-50 px-3 py-2 text-xs text-sky-800");
                builder.OpenElement(120, "div");
                builder.AddAttribute(121, "class", "flex items-center gap-2");
                builder.OpenComponent<LucideIcon>(122);
                builder.AddComponentParameter(123, "Name", "loader-circle");
                builder.AddComponentParameter(124, "Size", 14);
                builder.AddComponentParameter(125, "Class", "shrink-0 animate-spin");
                builder.CloseComponent();
                builder.AddMarkupContent(126, "\n                                ");
                builder.OpenElement(127, "span");
                builder.AddAttribute(128, "class", "font-medium");
                // Before the first progress report arrives, _installPhase is null and a generic
                // label is shown.
                builder.AddContent(129, _installPhase?.Phase ?? "Setting up…");
                builder.CloseElement();
                if (!string.IsNullOrEmpty(_installPhase?.Detail)) {
                    builder.OpenElement(130, "span");
                    builder.AddAttribute(131, "class", "ml-auto font-mono opacity-70 truncate");
                    builder.AddContent(132, _installPhase.Detail);
                    builder.CloseElement();
                }
                builder.CloseElement();
                // The bar is drawn only when the provider reports a percentage. For example, 42
                // renders as "width: 42%". A null Percent leaves only the phase text.
                if (_installPhase?.Percent is int percent) {
                    builder.OpenElement(133, "div");
                    builder.AddAttribute(134, "class", "h-1.5 w-full rounded-full bg-sky-200 overflow-hidden");
                    builder.OpenElement(135, "div");
                    builder.AddAttribute(136, "class", "h-full rounded-full bg-sky-500 transition-all");
                    builder.AddAttribute(137, "style", "width: " + percent.ToString() + "%");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            } else {
                builder.OpenComponent<BbButton>(138);
                builder.AddComponentParameter(139, "Variant", ButtonVariant.Default);
                builder.AddComponentParameter(140, "Size", ButtonSize.Default);
                builder.AddComponentParameter(141, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunInstall));
                builder.AddAttribute(142, "ChildContent", (RenderFragment)(content => {
                    content.OpenComponent<LucideIcon>(143);
                    content.AddComponentParameter(144, "Name", "download");
                    content.AddComponentParameter(145, "Size", 13);
                    content.AddComponentParameter(146, "Class", "mr-1.5");
                    content.CloseComponent();
                    content.AddMarkupContent(147, "\n                            Accept licenses &amp; set up automatically\n                        ");
                }));
                builder.CloseComponent();
                builder.AddMarkupContent(148, "\n                        ");
                builder.AddMarkupContent(149, "<p class=\"text-[11px] text-muted-foreground leading-snug\">\n                            Accepts the Android SDK licenses and downloads ~1–1.5&nbsp;GB from Google.\n                        </p>");
            }
            if (!string.IsNullOrEmpty(_installError)) {
                builder.OpenElement(150, "div");
                builder.AddAttribute(151, "class", "rounded-md border border-rose-200 bg-rose-50 px-2 py-1.5 text-[11px] text-rose-700 break-words");
                builder.AddContent(152, _installError);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Footer
        builder.OpenElement(153, "footer");
        builder.AddAttribute(154, "class", "px-5 py-3 border-t flex items-center justify-between");
        builder.OpenComponent<BbButton>(155);
        builder.AddComponentParameter(156, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(157, "Size", ButtonSize.Default);
        // Re-check is disabled during an install because RunInstall re-probes on its own when it
        // finishes.
        builder.AddComponentParameter(158, "Disabled", _rechecking || _installing);
        builder.AddComponentParameter(159, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Recheck));
        builder.AddAttribute(160, "ChildContent", (RenderFragment)(content => {
            content.OpenComponent<LucideIcon>(161);
            content.AddComponentParameter(162, "Name", "refresh-cw");
            content.AddComponentParameter(163, "Size", 13);
            content.AddComponentParameter(164, "Class", "mr-1.5");
            content.CloseComponent();
            content.AddMarkupContent(165, "\n                    ");
            content.AddContent(166, _rechecking ? "Checking…" : "Re-check");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(167, "\n                ");
        builder.OpenComponent<BbButton>(168);
        builder.AddComponentParameter(169, "Variant", ButtonVariant.Default);
        builder.AddComponentParameter(170, "Size", ButtonSize.Default);
        // Close is disabled during an install so the dialog cannot be dismissed while progress is
        // still being reported into it.
        builder.AddComponentParameter(171, "Disabled", _installing);
        builder.AddComponentParameter(172, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(173, "ChildContent", (RenderFragment)(content => {
            content.AddMarkupContent(174, "\n                    Close\n                ");
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender) {
        // Focus the overlay once per opening so its onkeydown handler receives Escape without the
        // user clicking first. Refocusing on every render would pull focus out of the inner
        // buttons and links.
        if (Open && !_overlayFocused) {
            _overlayFocused = true;
            await _overlay.FocusAsync();
        } else if (!Open) {
            // Reset after close so the next opening focuses the overlay again.
            _overlayFocused = false;
        }
    }

    protected override void OnParametersSet() {
        // Snapshot Readiness only when the dialog goes from closed to open. A parent re-render
        // while the dialog is open must not overwrite a result the user got from Re-check or from
        // an install. Reopening starts again from the parent's value.
        if (Open && !_wasOpen) _current = Readiness;
        // Track the previous Open value so the next call can detect the closed-to-open edge.
        _wasOpen = Open;
    }

    private async Task Recheck() {
        if (Probe is null) return;
        // This drives the "Checking…" label and disables Re-check so probes do not overlap.
        _rechecking = true;
        try {
            _current = await Probe();
        } finally {
            _rechecking = false;
        }
    }

    private async Task RunInstall() {
        // Guard against a second click starting a parallel install before the first render hides
        // the button.
        if (Install is null || _installing) return;
        _installing = true;
        // Clear any error from a previous attempt so only the outcome of this run is shown.
        _installError = null;
        // Progress<T> captures the current SynchronizationContext when it is constructed. It may
        // invoke the callback off the render context, so InvokeAsync marshals StateHasChanged back
        // onto the renderer.
        var progress = new Progress<ProvisionProgress>(p => {
            _installPhase = p;
            InvokeAsync(StateHasChanged);
        });
        try {
            var ok = await Install(progress);
            // A false result is treated as a failure that did not throw, and the user is pointed
            // to the manual steps.
            if (!ok) {
                _installError = "Install did not complete — check the commands in the steps above and run them manually.";
            }
        } catch (Exception ex) {
            // The exception text is shown as-is in the error box under the install button.
            _installError = ex.Message;
        } finally {
            _installing = false;
            _installPhase = null;
            // Re-probe after success, after a false result and after an exception, so readiness
            // always reflects what was actually installed. When Probe is null, _current keeps its
            // previous value.
            await Recheck();
        }
    }

    private async Task Copy(string text) {
        try {
            // Both the clipboard call and the toast sit inside the try block, so the toast appears
            // only after the write succeeded.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            ToastService.Success("Copied to clipboard.");
        } catch {
            // Clipboard can be unavailable (insecure context / no permission) — the
            // command is visible and selectable, so failing silently is acceptable.
        }
    }

    /// <summary>
    /// This only asks the parent to close through OpenChanged. The dialog disappears only once the
    /// parent passes Open = false back.
    /// </summary>
    private Task Close() => OpenChanged.InvokeAsync(false);
}
