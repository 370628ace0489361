using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using BridaVan.AppData.Models;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Engine;
using BridaVan.Shared;
using BridaVan.Shared.Entitlements;
using BridaVan.Shared.Pricing;
using BridaVan.TestCenter;
using BridaVan.TestCenter.Components.ModelForm;

using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// The model setup form in one place, shared by the Settings card and the test-run
/// dialog's "model not set up" sheet: the tabs, the fields and the validate-then-save flow.
/// </summary>
/// <remarks>
/// Owns no card chrome — each host decides whether to wrap this in a card, a dialog
/// or a sheet, and what title sits above it.
/// </remarks>
public class ModelProviderForm : ComponentBase
{
    [Inject] private IServiceProvider Sp { get; set; } = null!;

    /// <summary>Show the remove action once a key is saved.</summary>
    [Parameter] public bool ShowRemove { get; set; }

    /// <summary>
    /// Content on the same row as the save action — the setup sheet's link back to
    /// the defaults.
    /// </summary>
    [Parameter] public RenderFragment? LeadingAction { get; set; }

    /// <summary>Raised once a model has been validated, applied and saved.</summary>
    [Parameter] public EventCallback OnSaved { get; set; }

    /// <summary>Raised after the saved key is removed.</summary>
    [Parameter] public EventCallback OnRemoved { get; set; }

    /// <summary>Busy-state changes, so a host can guard navigation or disable other controls.</summary>
    [Parameter] public EventCallback<bool> OnBusy { get; set; }

    /// <summary>
    /// Fired after a save that shadowed a higher-precedence source, naming each one
    /// — so the host can say that the machine will keep using it.
    /// </summary>
    [Parameter] public EventCallback<IReadOnlyList<string>> OnShadowed { get; set; }

    /// <summary>
    /// The field is set before the host is told, so a host that re-renders in response already sees
    /// the form busy.
    /// </summary>
    private async Task SetBusyAsync(bool busy)
    {
        _busy = busy;
        await OnBusy.InvokeAsync(busy);
    }

    /// <summary>
    /// The config to save into. Left unset the form uses the mounted
    /// <see cref="ModelProviderConfig"/>.
    /// </summary>
    [Parameter] public ModelProviderConfig? ConfigOverride { get; set; }

    /// <summary>
    /// Show the per-model truncation fields — total context window and keep-percentage —
    /// as two visible, labelled editable fields.
    /// </summary>
    [Parameter] public bool ShowTruncation { get; set; }

    /// <summary>
    /// Content shown on the BridaVan Inference tab. Without it the tab stays unavailable
    /// until somebody signs in.
    /// </summary>
    [Parameter] public RenderFragment? InferenceContent { get; set; }

    /// <summary>
    /// Whether the form should open on the BridaVan Inference tab.
    /// </summary>
    [Parameter] public bool InferenceSelected { get; set; }

    /// <summary>Raised when the inference tab is selected or left after a save,
    /// so the host can follow along.</summary>
    [Parameter] public EventCallback<bool> InferenceSelectedChanged { get; set; }

    /// <summary>
    /// Without InferenceContent the own-model tabs are always open. With it they need a
    /// HubEntitlement whose IsBridaVanEmployee is set, and a missing EntitlementService counts as
    /// no.
    /// </summary>
    bool OwnModelAvailable =>
        InferenceContent is null || Sp.GetService<EntitlementService>()?.Current is HubEntitlement { IsBridaVanEmployee: true };

    const string AnthropicDefaultBaseUrl = "https://api.anthropic.com";

    /// <summary>
    /// Trims whitespace and trailing slashes and ignores case, so the default URL with a trailing
    /// "/" or in upper case still matches.
    /// </summary>
    static bool IsDefaultAnthropicBaseUrl(string endpoint) =>
        endpoint.Trim().TrimEnd('/').Equals(AnthropicDefaultBaseUrl, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// ConfigOverride wins over the registered service. With neither, loading and removing do
    /// nothing, and saving only raises OnSaved.
    /// </summary>
    ModelProviderConfig? Config => ConfigOverride ?? Sp.GetService<ModelProviderConfig>();
    PricingConfig? Pricing => Sp.GetService<PricingConfig>();

    // ModelBridge is the parent tab for four destinations, rendered as labelled
    // headings with its own tabs below — not as one more tab beside the inference one
    // (which looked like five equal choices and wasn't). The providers stay flat here
    // so every other place that reads `Tabs` is unchanged.
    static BridgeTab[] BridgeProviderTabs =>
        [.. Tabs.Where(t => t.Target != ModelBridgeTarget.AirGap)];

    /// <summary>
    /// Single throws unless Tabs holds exactly one AirGap entry.
    /// </summary>
    static BridgeTab[] TopTabs => [InferenceTab, Tabs.Single(t => t.Target == ModelBridgeTarget.AirGap), ModelBridgeTab];

    // Why a tab can't be picked right now, in words — null when it can.
    string? UnavailableReason(BridgeTab tab)
    {
        if (tab.Inference)
        {
            // Offered only where there is an inference service to call (TestCenter),
            // but reaching this point with it unavailable means nobody signed in.
            return InferenceContent is null ? "Sign in to BridaVan" : null;
        }
        // The same rule covers every own-model tab, AirGap included.
        return OwnModelAvailable ? null : "License only";
    }

    bool IsDisabled(BridgeTab tab) => tab.ComingSoon || UnavailableReason(tab) is not null;

    // ModelBridge checked only once a provider within it is chosen — otherwise it and AirGap would both read as selected.
    bool InModelBridge => !_inference && _target != ModelBridgeTarget.AirGap;

    bool IsSelected(BridgeTab tab) => tab.Inference ? _inference
        : tab.Group ? InModelBridge
        : !_inference && tab.Target is { } target && target == _target;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so Blazor's diff can match frames. Keep
        // them literal and unique within each builder, reusing one only inside a loop.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "space-y-4");
        RenderRunsOn(builder);
        if (_inference) RenderInferencePanel(builder);
        else RenderOwnModelPanel(builder);
        builder.CloseElement();
    }

    void RenderRunsOn(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "section");
        builder.AddAttribute(3, "class", "space-y-2");
        builder.OpenComponent<GroupHeading>(4);
        builder.AddComponentParameter(5, "Text", "Runs on");
        builder.CloseComponent();
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "role", "radiogroup");
        builder.AddAttribute(9, "aria-label", "Runs on");
        builder.AddAttribute(10, "class", "grid gap-2 sm:grid-cols-2 lg:grid-cols-3");
        foreach (var tab in TopTabs) builder.AddContent(11, TabButton(tab));
        builder.CloseElement();
        if (InModelBridge)
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "space-y-2 pt-2");
            builder.AddAttribute(14, "data-bridge-section");
            builder.OpenComponent<GroupHeading>(15);
            builder.AddComponentParameter(16, "Text", "Model provider");
            builder.CloseComponent();
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "role", "radiogroup");
            builder.AddAttribute(20, "aria-label", "Model provider");
            builder.AddAttribute(21, "class", "grid gap-2 sm:grid-cols-2 lg:grid-cols-3");
            builder.AddAttribute(22, "data-bridge-providers");
            foreach (var tab in BridgeProviderTabs) builder.AddContent(23, TabButton(tab));
            builder.CloseElement();
            builder.OpenElement(25, "p");
            builder.AddAttribute(26, "class", "text-xs text-muted-foreground");
            builder.AddContent(27, CurrentTab.Blurb);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(28, "p");
            builder.AddAttribute(29, "class", "text-xs text-muted-foreground");
            builder.AddContent(30, _inference ? InferenceTab.Blurb : CurrentTab.Blurb);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    void RenderInferencePanel(RenderTreeBuilder builder)
    {
        // The inference panel edits its own copies of the tuning values, so switching tabs never
        // carries own-model tuning into inference or back.
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "data-inference");
        builder.AddContent(33, InferenceContent);
        builder.CloseElement();
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "space-y-4");
        builder.AddAttribute(36, "data-inference-tuning");
        builder.OpenComponent<ModelTuningSections>(37);
        builder.AddComponentParameter(38, "ShowTruncation", ShowTruncation);
        builder.AddComponentParameter(39, "MaxEdge", _inferenceMaxEdge);
        builder.AddComponentParameter(40, "MaxEdgeChanged", EventCallback.Factory.Create<string>(this, v => _inferenceMaxEdge = v));
        builder.AddComponentParameter(41, "NativeScreenshot", _inferenceNativeScreenshot);
        builder.AddComponentParameter(42, "NativeScreenshotChanged", EventCallback.Factory.Create<bool>(this, v => _inferenceNativeScreenshot = v));
        builder.AddComponentParameter(43, "MaxInputTokens", _inferenceMaxInputTokens);
        builder.AddComponentParameter(44, "MaxInputTokensChanged", EventCallback.Factory.Create<string>(this, v => _inferenceMaxInputTokens = v));
        builder.AddComponentParameter(45, "TruncationPercent", _inferenceTruncationPercent);
        builder.AddComponentParameter(46, "TruncationPercentChanged", EventCallback.Factory.Create<string>(this, v => _inferenceTruncationPercent = v));
        builder.CloseComponent();
        if (_error is { } error) builder.AddContent(47, ErrorAlert(error));
        builder.OpenComponent<BusyButton>(54);
        builder.AddComponentParameter(55, "Size", ButtonSize.Small);
        builder.AddComponentParameter(56, "OnClick", EventCallback.Factory.Create(this, SaveInferenceTuningAsync));
        builder.AddComponentParameter(57, "BusyText", "Saving…");
        builder.AddComponentParameter(58, "Disabled", _busy);
        builder.AddComponentParameter(59, "data-action", "save-inference-tuning");
        builder.AddComponentParameter(60, "ChildContent", SaveButtonContent("Save"));
        builder.CloseComponent();
        builder.CloseElement();
    }

    void RenderOwnModelPanel(RenderTreeBuilder builder)
    {
        // Vertex takes a key file, project and location in place of a URL and API key.
        if (IsVertex) RenderVertexFields(builder);
        else
        {
            RenderEndpointField(builder);
            RenderKeyField(builder);
        }
        RenderModelField(builder);
        // The rates disclosure needs a registered PricingConfig.
        if (Pricing is not null) RenderRates(builder);
        RenderTuning(builder);
        if (_error is { } error) builder.AddContent(323, ErrorAlert(error));
        RenderActions(builder);
    }

    void RenderVertexFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<VertexProviderFields>(66);
        builder.AddComponentParameter(67, "ChosenKey", _vertexKey);
        builder.AddComponentParameter(68, "SavedKeyAccount", HasKeyForTab ? _savedVertexAccount ?? "a saved key" : null);
        builder.AddComponentParameter(69, "OnKeyChosen", EventCallback.Factory.Create<VertexKeyFile>(this, OnVertexKeyChosen));
        builder.AddComponentParameter(70, "OnKeyCleared", EventCallback.Factory.Create(this, OnVertexKeyCleared));
        builder.AddComponentParameter(71, "ProjectId", _vertexProject);
        builder.AddComponentParameter(72, "ProjectIdChanged", EventCallback.Factory.Create<string>(this, v => _vertexProject = v));
        builder.AddComponentParameter(73, "Location", _vertexLocation);
        builder.AddComponentParameter(74, "LocationChanged", EventCallback.Factory.Create<string>(this, v => _vertexLocation = v));
        builder.CloseComponent();
    }

    void RenderEndpointField(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbField>(75);
        builder.AddComponentParameter(76, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(77);
            field.AddComponentParameter(78, "For", "model-endpoint");
            field.AddComponentParameter(79, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(80, UrlLabel);
                label.AddContent(81, " ");
                label.OpenElement(82, "span");
                label.AddAttribute(83, "class", "font-normal text-muted-foreground");
                label.AddContent(84, UrlRequired ? "(required)" : "(optional)");
                label.CloseElement();
            }));
            field.CloseComponent();
            field.OpenComponent<CodeInput>(86);
            field.AddComponentParameter(87, "Id", "model-endpoint");
            field.AddComponentParameter(88, "data-field", "endpoint");
            field.AddComponentParameter(89, "AriaLabel", UrlLabel);
            field.AddComponentParameter(90, "Placeholder", UrlPlaceholder);
            field.AddComponentParameter(91, "UpdateTiming", UpdateTiming.Immediate);
            field.AddComponentParameter(92, "Value", _endpoint);
            field.AddComponentParameter(93, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _endpoint = v ?? ""));
            field.CloseComponent();
            field.OpenComponent<BbFieldDescription>(95);
            field.AddComponentParameter(96, "ChildContent", (RenderFragment)(help => help.AddContent(97, UrlHelp)));
            field.CloseComponent();
        }));
        builder.CloseComponent();
    }

    void RenderKeyField(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbField>(98);
        builder.AddComponentParameter(99, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(100);
            field.AddComponentParameter(101, "For", "model-key");
            field.AddComponentParameter(102, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(103, "API key ");
                if (!KeyRequired)
                    label.AddMarkupContent(104, "<span class=\"font-normal text-muted-foreground\">(optional)</span>");
            }));
            field.CloseComponent();
            field.OpenComponent<CodeInput>(106);
            field.AddComponentParameter(107, "Id", "model-key");
            field.AddComponentParameter(108, "Type", InputType.Password);
            field.AddComponentParameter(109, "data-field", "key");
            field.AddComponentParameter(110, "AriaLabel", "API key");
            field.AddComponentParameter(111, "Placeholder", "••••••••••••");
            field.AddComponentParameter(112, "UpdateTiming", UpdateTiming.Immediate);
            field.AddComponentParameter(113, "Value", _apiKey);
            field.AddComponentParameter(114, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _apiKey = v ?? ""));
            field.CloseComponent();
            field.OpenComponent<BbFieldDescription>(116);
            field.AddComponentParameter(117, "ChildContent", (RenderFragment)(help =>
            {
                help.AddContent(118, HasKeyForTab ? "Saved — leave blank to keep. " : "");
                help.AddContent(119, "Stored encrypted on this device.");
            }));
            field.CloseComponent();
        }));
        builder.CloseComponent();
    }

    void RenderModelField(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbField>(120);
        builder.AddComponentParameter(121, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenElement(122, "div");
            field.AddAttribute(123, "class", "flex items-baseline justify-between gap-2");
            field.OpenComponent<BbFieldLabel>(124);
            field.AddComponentParameter(125, "For", "model-id");
            field.AddComponentParameter(126, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(127, "Model ");
                label.AddMarkupContent(128, "<span class=\"font-normal text-muted-foreground\">(required)</span>");
            }));
            field.CloseComponent();
            if (IsVertex)
                field.AddContent(129, ExternalLink("https://platform.claude.com/docs/en/build-with-claude/claude-on-vertex-ai", "Vertex model ids"));
            else if (EffectiveProvider == ModelProvider.Anthropic)
                field.AddContent(136, ExternalLink("https://docs.anthropic.com/en/docs/about-claude/models/overview", "Model list"));
            field.CloseElement();

            field.OpenComponent<CodeInput>(144);
            field.AddComponentParameter(145, "Id", "model-id");
            field.AddComponentParameter(146, "data-field", "model");
            field.AddComponentParameter(147, "AriaLabel", "Model");
            field.AddComponentParameter(148, "Placeholder", ModelPlaceholder);
            field.AddComponentParameter(149, "UpdateTiming", UpdateTiming.Immediate);
            field.AddComponentParameter(150, "Value", _modelId);
            field.AddComponentParameter(151, "ValueChanged", EventCallback.Factory.Create<string>(this, v => _modelId = v ?? ""));
            field.CloseComponent();

            // Shown only on the Vertex tab, when VertexSpelling returns a spelling.
            if (VertexSpelling is { } spelled) RenderVertexSpelling(field, spelled);
            RenderProtocolRow(field);
            // The protocol select never shows on Vertex, even if it was left open on another tab.
            if (_protocolOpen && !IsVertex) RenderProtocolSelect(field);

            field.OpenComponent<BbFieldDescription>(208);
            field.AddComponentParameter(209, "ChildContent", (RenderFragment)(help =>
            {
                help.AddContent(210, "Unsure which model to choose? ");
                help.OpenComponent<TextLink>(211);
                help.AddComponentParameter(212, "Href", "https://vendor.example/downloads/ai-models-inference-guide.pdf");
                help.AddComponentParameter(213, "External", true);
                help.AddComponentParameter(214, "Tone", TextLinkTone.Muted);
                help.AddComponentParameter(215, "ChildContent", (RenderFragment)(text => text.AddContent(216, "Read the BridaVan model guide")));
                help.CloseComponent();
                help.AddContent(217, ".");
            }));
            field.CloseComponent();
        }));
        builder.CloseComponent();
    }

    static RenderFragment ExternalLink(string href, string text) => builder =>
    {
        builder.OpenComponent<TextLink>(0);
        builder.AddComponentParameter(1, "Href", href);
        builder.AddComponentParameter(2, "External", true);
        builder.AddComponentParameter(3, "Tone", TextLinkTone.Muted);
        builder.AddComponentParameter(4, "Class", "text-xs");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content => content.AddContent(6, text)));
        builder.CloseComponent();
    };

    void RenderVertexSpelling(RenderTreeBuilder builder, string spelled)
    {
        builder.OpenComponent<BbAlert>(152);
        builder.AddComponentParameter(153, "Variant", AlertVariant.Warning);
        builder.AddComponentParameter(154, "data-vertex-spelling", true);
        builder.AddComponentParameter(155, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenComponent<BbAlertDescription>(156);
            alert.AddComponentParameter(157, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(158, "Vertex AI spells this model ");
                text.OpenElement(159, "span");
                text.AddAttribute(160, "class", "font-mono");
                text.AddContent(161, spelled);
                text.CloseElement();
                text.AddContent(162, " — no publisher prefix, dashes instead of dots. ");
                text.OpenComponent<TextLink>(163);
                // Replaces the typed model id with the Vertex spelling.
                text.AddComponentParameter(164, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _modelId = spelled));
                text.AddComponentParameter(165, "ChildContent", (RenderFragment)(link => link.AddContent(166, "Use it")));
                text.CloseComponent();
            }));
            alert.CloseComponent();
        }));
        builder.CloseComponent();
    }

    void RenderProtocolRow(RenderTreeBuilder builder)
    {
        builder.OpenElement(167, "div");
        builder.AddAttribute(168, "class", "flex flex-wrap items-center gap-1.5 text-xs text-muted-foreground");
        builder.AddAttribute(169, "data-protocol", EffectiveProvider);
        builder.AddMarkupContent(170, "<span>Protocol:</span> ");
        builder.OpenElement(171, "span");
        builder.AddAttribute(172, "class", "font-medium text-foreground");
        builder.AddContent(173, ProtocolLabel(EffectiveProvider));
        builder.CloseElement();
        builder.AddContent(174, " ");
        builder.OpenElement(175, "span");
        builder.AddContent(176, ProtocolReason);
        builder.CloseElement();
        // Vertex settles its protocol from the model id, so it offers nothing to change.
        if (!IsVertex)
        {
            builder.AddMarkupContent(177, "<span aria-hidden=\"true\">·</span> ");
            builder.OpenComponent<TextLink>(178);
            builder.AddComponentParameter(179, "Tone", TextLinkTone.Muted);
            builder.AddComponentParameter(180, "aria-expanded", _protocolOpen ? "true" : "false");
            builder.AddComponentParameter(181, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _protocolOpen = !_protocolOpen));
            builder.AddComponentParameter(182, "ChildContent", (RenderFragment)(link => link.AddContent(183, _protocolOpen ? "Hide" : "Change")));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    void RenderProtocolSelect(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbSelect<string>>(184);
        // Shows "Auto" whenever no override is set.
        builder.AddComponentParameter(185, "Value", _protocolOverride?.ToString() ?? AutoProtocol);
        builder.AddComponentParameter(186, "ValueChanged", EventCallback.Factory.Create<string>(this, OnProtocolChanged));
        builder.AddComponentParameter(187, "data-field", "protocol");
        builder.AddComponentParameter(188, "DisplayTextSelector", (Func<string, string>)ProtocolOptionLabel);
        builder.AddComponentParameter(189, "ChildContent", (RenderFragment)(select =>
        {
            select.OpenComponent<BbSelectTrigger<string>>(190);
            select.AddComponentParameter(191, "aria-label", "Protocol");
            select.AddComponentParameter(192, "ChildContent", (RenderFragment)(trigger =>
            {
                trigger.OpenComponent<BbSelectValue>(193);
                trigger.CloseComponent();
            }));
            select.CloseComponent();
            select.OpenComponent<BbSelectContent<string>>(195);
            select.AddComponentParameter(196, "ChildContent", (RenderFragment)(content =>
            {
                // These strings must match ModelProvider member names, since OnProtocolChanged
                // parses them back. "Auto" parses to nothing and clears the override.
                foreach (var option in new[] { AutoProtocol, "Anthropic", "OpenAICompatible" })
                {
                    content.OpenComponent<BbSelectItem<string>>(197);
                    content.AddComponentParameter(198, "Value", option);
                    content.AddComponentParameter(199, "Text", ProtocolOptionLabel(option));
                    content.CloseComponent();
                }
            }));
            select.CloseComponent();
        }));
        builder.CloseComponent();
    }

    void RenderRates(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Disclosure>(218);
        builder.AddComponentParameter(219, "Label", "Model rates");
        builder.AddComponentParameter(220, "Open", _ratesOpen);
        builder.AddComponentParameter(221, "OpenChanged", EventCallback.Factory.Create<bool>(this, v => { _ratesOpen = v; _ratesFor = _modelId.Trim(); }));
        builder.AddComponentParameter(222, "ChildContent", (RenderFragment)(rates =>
        {
            // Rates are stored per model id, so with none entered there is nothing to key them on.
            if (string.IsNullOrWhiteSpace(_modelId))
            {
                rates.AddMarkupContent(223, "<p class=\"text-xs text-muted-foreground\" data-rates-empty>"
                    + "Enter a model above to set its token prices — rates are saved per model.</p>");
                return;
            }
            rates.OpenElement(224, "p");
            rates.AddAttribute(225, "class", "text-xs text-muted-foreground");
            rates.AddContent(226, "Your provider's token prices for ");
            rates.OpenElement(227, "span");
            rates.AddAttribute(228, "class", "font-mono");
            rates.AddContent(229, _modelId);
            rates.CloseElement();
            rates.AddContent(230, ", in US dollars per million tokens, with a dot as decimal separator (e.g. 1.25)."
                + " The run report uses these to show each run's cost. Leave the cache prices at 0 if your provider"
                + " doesn't charge for prompt caching.");
            rates.CloseElement();
            rates.OpenElement(232, "div");
            rates.AddAttribute(233, "class", "grid grid-cols-2 gap-3");
            rates.AddContent(234, RateField("model-rate-input", "Input $/Mtok", _rateInput, v => _rateInput = v));
            rates.AddContent(247, RateField("model-rate-output", "Output $/Mtok", _rateOutput, v => _rateOutput = v));
            rates.AddContent(260, RateField("model-rate-cache-write", "Cache-write $/Mtok", _rateCacheWrite, v => _rateCacheWrite = v));
            rates.AddContent(273, RateField("model-rate-cache-read", "Cache-read $/Mtok", _rateCacheRead, v => _rateCacheRead = v));
            rates.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The fragment has its own builder, so its sequence numbers start again at 0.
    /// </summary>
    RenderFragment RateField(string id, string label, decimal value, Action<decimal> set) => builder =>
    {
        builder.OpenComponent<BbField>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(2);
            field.AddComponentParameter(3, "For", id);
            field.AddComponentParameter(4, "Class", "text-xs text-muted-foreground font-normal");
            field.AddComponentParameter(5, "ChildContent", (RenderFragment)(text => text.AddContent(6, label)));
            field.CloseComponent();
            field.OpenComponent<RateInput>(7);
            field.AddComponentParameter(8, "Id", id);
            field.AddComponentParameter(9, "Value", value);
            field.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<decimal>(this, set));
            field.CloseComponent();
        }));
        builder.CloseComponent();
    };

    void RenderTuning(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModelTuningSections>(285);
        builder.AddComponentParameter(286, "ShowTruncation", ShowTruncation);
        builder.AddComponentParameter(287, "MaxEdge", _maxEdge);
        builder.AddComponentParameter(288, "MaxEdgeChanged", EventCallback.Factory.Create<string>(this, v => _maxEdge = v));
        builder.AddComponentParameter(289, "NativeScreenshot", _nativeScreenshot);
        builder.AddComponentParameter(290, "NativeScreenshotChanged", EventCallback.Factory.Create<bool>(this, v => _nativeScreenshot = v));
        builder.AddComponentParameter(291, "MaxInputTokens", _maxInputTokens);
        builder.AddComponentParameter(292, "MaxInputTokensChanged", EventCallback.Factory.Create<string>(this, v => _maxInputTokens = v));
        builder.AddComponentParameter(293, "TruncationPercent", _truncationPercent);
        builder.AddComponentParameter(294, "TruncationPercentChanged", EventCallback.Factory.Create<string>(this, v => _truncationPercent = v));
        builder.AddComponentParameter(295, "CoordinateSystem", (RenderFragment)(section =>
        {
            // The coordinate picker is offered only for the OpenAI-compatible protocol, and the
            // section renders empty otherwise. _coordinateSystem is still passed to ApplyAsync
            // either way.
            if (EffectiveProvider != ModelProvider.OpenAICompatible) return;
            section.OpenElement(296, "div");
            section.AddAttribute(297, "class", "space-y-1");
            section.OpenComponent<BbFieldLabel>(298);
            section.AddComponentParameter(299, "For", "model-coordinates");
            section.AddComponentParameter(300, "Class", "flex items-center gap-1");
            section.AddComponentParameter(301, "ChildContent", (RenderFragment)(label =>
            {
                label.AddContent(302, "Coordinate system ");
                label.OpenComponent<InfoHint>(303);
                label.AddComponentParameter(304, "Text",
                    "Which grid the model reports click coordinates in. 'Auto' picks it from the model name"
                    + " (e.g. Qwen → 1000×1000 grid) and is correct for almost every model. Only override this if you"
                    + " know your model uses a different convention — the wrong choice sends clicks to the wrong place.");
                label.CloseComponent();
            }));
            section.CloseComponent();
            section.OpenComponent<BbSelect<CoordinateSystemSetting>>(306);
            section.AddComponentParameter(307, "Value", _coordinateSystem);
            section.AddComponentParameter(308, "ValueChanged", EventCallback.Factory.Create<CoordinateSystemSetting>(this, v => _coordinateSystem = v));
            section.AddComponentParameter(309, "data-field", "coordinate-system");
            section.AddComponentParameter(310, "DisplayTextSelector", (Func<CoordinateSystemSetting, string>)CoordinateSystemLabel);
            section.AddComponentParameter(311, "ChildContent", (RenderFragment)(select =>
            {
                select.OpenComponent<BbSelectTrigger<CoordinateSystemSetting>>(312);
                select.AddComponentParameter(313, "Id", "model-coordinates");
                select.AddComponentParameter(314, "aria-label", "Coordinate system");
                select.AddComponentParameter(315, "ChildContent", (RenderFragment)(trigger =>
                {
                    trigger.OpenComponent<BbSelectValue>(316);
                    trigger.CloseComponent();
                }));
                select.CloseComponent();
                select.OpenComponent<BbSelectContent<CoordinateSystemSetting>>(318);
                select.AddComponentParameter(319, "ChildContent", (RenderFragment)(content =>
                {
                    foreach (var system in Enum.GetValues<CoordinateSystemSetting>())
                    {
                        content.OpenComponent<BbSelectItem<CoordinateSystemSetting>>(320);
                        content.AddComponentParameter(321, "Value", system);
                        content.AddComponentParameter(322, "Text", CoordinateSystemLabel(system));
                        content.CloseComponent();
                    }
                }));
                select.CloseComponent();
            }));
            section.CloseComponent();
            section.CloseElement();
        }));
        builder.CloseComponent();
    }

    void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(330, "div");
        // With a leading action present, the row is centred.
        builder.AddAttribute(331, "class", "flex items-center gap-2 " + (LeadingAction is null ? "" : "justify-center"));
        builder.AddContent(332, LeadingAction);
        builder.OpenComponent<BusyButton>(334);
        builder.AddComponentParameter(335, "Size", ButtonSize.Small);
        builder.AddComponentParameter(336, "OnClick", EventCallback.Factory.Create(this, SaveAsync));
        builder.AddComponentParameter(337, "BusyText", "Validating…");
        builder.AddComponentParameter(338, "Disabled", _busy);
        builder.AddComponentParameter(339, "data-action", "save-model");
        builder.AddComponentParameter(340, "ChildContent", SaveButtonContent(SubmitLabel));
        builder.CloseComponent();
        // Remove is offered only when the host asks for it and a key is on file.
        if (ShowRemove && _hasKey)
        {
            builder.OpenComponent<BbButton>(347);
            builder.AddComponentParameter(348, "Variant", ButtonVariant.Outline);
            builder.AddComponentParameter(349, "Size", ButtonSize.Small);
            builder.AddComponentParameter(350, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveAsync));
            builder.AddComponentParameter(351, "ChildContent", (RenderFragment)(text => text.AddContent(352, "Remove key")));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    static RenderFragment SaveButtonContent(string label) => builder =>
    {
        builder.OpenComponent<LucideIcon>(0);
        builder.AddComponentParameter(1, "Name", "check");
        builder.AddComponentParameter(2, "Size", 13);
        builder.AddComponentParameter(3, "Class", "mr-1.5");
        builder.CloseComponent();
        builder.AddContent(4, label);
    };

    static RenderFragment ErrorAlert(string error) => builder =>
    {
        builder.OpenComponent<BbAlert>(0);
        builder.AddComponentParameter(1, "Variant", AlertVariant.Destructive);
        builder.AddComponentParameter(2, "data-model-error", true);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(alert =>
        {
            alert.OpenComponent<BbAlertDescription>(4);
            alert.AddComponentParameter(5, "ChildContent", (RenderFragment)(text => text.AddContent(6, error)));
            alert.CloseComponent();
        }));
        builder.CloseComponent();
    };

    RenderFragment TabButton(BridgeTab tab) => builder =>
    {
        builder.OpenComponent<BridaVan.DesignSystem.Components.ChoiceCard>(353);
        builder.AddComponentParameter(354, "Id", "model-tab-" + tab.Id);
        builder.AddComponentParameter(355, "Name", "model-runs-on");
        // The ModelBridge card gets no icon name and draws ModelBridgeIcon in its title instead.
        builder.AddComponentParameter(356, "Icon", tab.Icon == BridgeIcon ? null : tab.Icon);
        builder.AddComponentParameter(357, "Checked", IsSelected(tab));
        builder.AddComponentParameter(358, "Disabled", IsDisabled(tab));
        builder.AddComponentParameter(359, "data-tab", tab.Id);
        // The bool from OnChange is dropped, so any change on a card counts as picking it.
        builder.AddComponentParameter(360, "OnChange", EventCallback.Factory.Create<bool>(this, _loop.For<BridgeTab, bool>(tab, PickTabAsync)));
        builder.AddComponentParameter(361, "TitleContent", (RenderFragment)(title =>
        {
            if (tab.Icon == BridgeIcon)
            {
                title.OpenElement(362, "span");
                title.AddAttribute(363, "class", "inline-flex items-center gap-1.5");
                title.OpenComponent<ModelBridgeIcon>(364);
                title.AddComponentParameter(365, "Size", 14);
                title.AddComponentParameter(366, "Class", "shrink-0");
                title.CloseComponent();
                title.AddContent(367, tab.Label);
                title.CloseElement();
            }
            else
            {
                title.AddContent(368, tab.Label);
            }
        }));
        builder.AddComponentParameter(369, "ChildContent", (RenderFragment)(content =>
        {
            if (tab.ComingSoon)
            {
                content.AddMarkupContent(370, "<span class=\"text-xs text-muted-foreground\">Coming soon</span>");
            }
            else if (UnavailableReason(tab) is { } reason)
            {
                content.OpenElement(371, "span");
                content.AddAttribute(372, "class", "text-xs text-muted-foreground");
                content.AddAttribute(373, "data-unavailable");
                content.AddContent(374, "Not available · ");
                content.AddContent(375, reason);
                content.CloseElement();
            }
        }));
        builder.CloseComponent();
    };

    Task PickTabAsync(BridgeTab tab, bool _) => SelectTabAsync(tab);

    bool IsVertex => _target == ModelBridgeTarget.Vertex;

    // Whether a stored credential still applies to what the form now describes —
    // not once the user has dropped the saved key.
    bool HasKeyForTab => _hasKey && !_dropSavedKey && _stored is {} stored
        && ModelProviderConfig.KeepsStoredCredentials(stored, Described());

    /// <summary>
    /// Trimmed and normalised the same way the save path does, so HasKeyForTab compares what would
    /// actually be written. The Vertex target is included only once both project and location are
    /// filled in.
    /// </summary>
    ModelApply Described() =>
        new(IsVertex ? ModelProvider.Vertex : EffectiveProvider, _modelId.Trim(), NormalizedEndpoint,
            _target, IsVertex && !string.IsNullOrWhiteSpace(_vertexProject) && !string.IsNullOrWhiteSpace(_vertexLocation)
                ? new VertexTarget(_vertexProject.Trim(), _vertexLocation.Trim()) : null);

    /// <summary>
    /// Typing the default Anthropic base URL counts as blank, matching SaveAnthropicAsync, which
    /// stores it as "".
    /// </summary>
    string NormalizedEndpoint =>
        EffectiveProvider == ModelProvider.Anthropic && IsDefaultAnthropicBaseUrl(_endpoint)
            ? "" : _endpoint.Trim();

    protected override async Task OnInitializedAsync()
    {
        if (Config is null) return;
        var s = await Config.ReadAsync();
        if (!string.IsNullOrWhiteSpace(s.ModelId)) _modelId = s.ModelId;
        _endpoint = s.EndpointUrl;
        _target = RestoredTarget(s);
        // _bridgeTarget remembers the last non-AirGap target, which the ModelBridge group card
        // restores.
        if (_target is not ModelBridgeTarget.AirGap) _bridgeTarget = _target;
        _vertexProject = s.Vertex?.ProjectId ?? "";
        _vertexLocation = s.Vertex?.Location ?? "";
        // Must run after _modelId, _endpoint and _target are restored, because DetectedProtocol
        // reads all three.
        RestoreProtocol(s.Provider);
        _hasKey = s.HasApiKey;
        _stored = s;                   // see HasKeyForTab: what Save must leave alone
        // Relies on the null check at the top, because RestoreVertexKeyAsync dereferences Config
        // without one.
        await RestoreVertexKeyAsync(s);
        _coordinateSystem = s.CoordinateSystem;
        _maxEdge = s.MaxImageEdge?.ToString() ?? "";
        _nativeScreenshot = s.UseNativeScreenshot;
        PrefillTruncation(s);
        // Inference tuning comes from SetupAsync, not from the provider settings read above.
        PrefillInferenceTuning((await Config.SetupAsync()).InferenceTuning);
        // Runs after the model id is restored, since rates are looked up by it.
        await PrefillRatesAsync();
    }

    // Each model needs its own rates, so an untouched form offers whatever is already
    // on file for the one in it. Empty model, or none on record: rate boxes at zero.
    async Task PrefillRatesAsync()
    {
        if (Pricing is null || string.IsNullOrWhiteSpace(_modelId)) return;
        _ratesFor = _modelId.Trim();
        // A model with no record on file leaves the rate boxes at zero.
        if (!(await Pricing.ReadAsync()).TryGetValue(_modelId, out var rate)) return;
        _rateInput = rate.InputPerMTok;
        _rateOutput = rate.OutputPerMTok;
        _rateCacheWrite = rate.CacheWritePerMTok;
        _rateCacheRead = rate.CacheReadPerMTok;
    }

    void PrefillTruncation(ModelProviderSettings s)
    {
        _maxInputTokens = ModelTuningSections.MaxInputTokensOf(s.MaxInputTokens);
        _truncationPercent = ModelTuningSections.PercentOf(s.TruncationThreshold);
    }

    // The BridaVan Inference tab owns its own tuning — seeded straight from
    // SetupState.InferenceTuning.
    void PrefillInferenceTuning(TuningConfig tuning)
    {
        _inferenceMaxEdge = tuning.Image.MaxEdge?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        _inferenceNativeScreenshot = tuning.Image.NativeScreenshot;
        _inferenceMaxInputTokens = ModelTuningSections.MaxInputTokensOf(tuning.Context.MaxInputTokens);
        _inferenceTruncationPercent = ModelTuningSections.PercentOf(tuning.Context.TruncationThreshold);
    }

    // Saves the BridaVan Inference tab's image tuning and truncation, independently of
    // any provider.
    async Task SaveInferenceTuningAsync()
    {
        // Cleared up front so an error left from the other panel does not outlive a successful
        // save.
        _error = null;
        if (Config is null) return;
        await SetBusyAsync(true);
        try
        {
            await Config.SaveInferenceTuningAsync(
                _inferenceNativeScreenshot,
                ModelTuningSections.OverridesOf(_inferenceMaxEdge, ShowTruncation, _inferenceMaxInputTokens, _inferenceTruncationPercent));
        }
        catch (Exception e) when (Boundary.Tolerates(e)) { _error = e.Message; return; }
        finally { await SetBusyAsync(false); }
        // Calls OnSaved directly rather than NotifySavedAsync, so saving inference tuning keeps
        // the form on the inference tab.
        await OnSaved.InvokeAsync();
    }

    ModelBridgeTarget _bridgeTarget = ModelBridgeTarget.Other;
    ModelBridgeTarget _target = ModelBridgeTarget.Other;
    string _vertexProject = "", _vertexLocation = "";
    string _modelId = "", _endpoint = "", _apiKey = "";
    string _maxEdge = "", _maxInputTokens = "", _truncationPercent = "";
    string _inferenceMaxEdge = "", _inferenceMaxInputTokens = "", _inferenceTruncationPercent = "";

    const string AutoProtocol = "Auto";
    VertexKeyFile? _vertexKey;
    string? _savedVertexAccount;
    bool _dropSavedKey;
    ModelProvider? _protocolOverride;
    bool _protocolOpen;
    bool _hasKey;
    ModelProviderSettings? _stored;
    string? _error;
    bool _busy;
    CoordinateSystemSetting _coordinateSystem;
    bool _nativeScreenshot;
    bool _ratesOpen;
    decimal _rateInput, _rateOutput, _rateCacheWrite, _rateCacheRead;
    string _ratesFor = "";
    bool _inferenceNativeScreenshot;

    void RestoreProtocol(ModelProvider stored)
    {
        // Only the two wire protocols can become an override, so a stored Vertex provider stays on
        // automatic detection.
        if (stored != ModelProvider.Anthropic && stored != ModelProvider.OpenAICompatible) return;
        // An override is kept only where detection would now pick something else; a stored
        // protocol that detection reproduces stays on Auto. With no model id there is nothing to
        // compare against.
        if (string.IsNullOrWhiteSpace(_modelId) || stored == DetectedProtocol) return;
        _protocolOverride = stored;
        // Open the selector so a manual protocol taken from storage is visible rather than hidden
        // behind "Change".
        _protocolOpen = true;
    }

    bool IsClaudeModel => ModelProtocols.IsClaude(_modelId);

    ModelProvider DetectedProtocol => ModelProtocols.Detect(_target, _modelId, _endpoint);

    ModelProvider EffectiveProvider => _protocolOverride ?? DetectedProtocol;

    static string ProtocolLabel(ModelProvider p) =>
        p == ModelProvider.Anthropic ? "Anthropic (Claude) API" : "OpenAI-compatible API";

    string ProtocolReason
    {
        get
        {
            // Vertex is checked first because its protocol is never set by hand here, even if an
            // override is left over from another tab.
            if (IsVertex && string.IsNullOrWhiteSpace(_modelId)) return "(auto)";
            if (IsVertex) return IsClaudeModel ? "(auto — Claude model)" : "(auto — not a Claude model)";
            // A manual choice outranks every automatic reason below it.
            if (_protocolOverride is not null) return "(set manually)";
            if (_target == ModelBridgeTarget.Azure) return "(auto — from the endpoint)";
            if (string.IsNullOrWhiteSpace(_modelId)) return "(auto)";
            if (!IsClaudeModel) return "(auto — not a Claude model)";
            return ModelProtocols.IsOpenAiStyle(_endpoint) ? "(auto — Claude behind a /v1 gateway)" : "(auto — Claude model)";
        }
    }

    /// <summary>
    /// First throws if _target matches no entry in Tabs, so every target the form can hold needs a
    /// tab there.
    /// </summary>
    BridgeTab CurrentTab => Tabs.First(t => t.Target == _target);

    /// <summary>
    /// The URL may be left blank only on Other with the Anthropic protocol, where blank means
    /// Anthropic's own API. Vertex takes no URL at all.
    /// </summary>
    bool UrlRequired => !IsVertex && (_target != ModelBridgeTarget.Other
        || EffectiveProvider != ModelProvider.Anthropic);

    /// <summary>
    /// A key is always needed on Azure and for the Anthropic protocol, while OpenAI-compatible
    /// endpoints elsewhere may run without one. Vertex uses a key file instead.
    /// </summary>
    bool KeyRequired => !IsVertex && (_target == ModelBridgeTarget.Azure
        || EffectiveProvider == ModelProvider.Anthropic);

    string UrlPlaceholder => _target switch
    {
        ModelBridgeTarget.AirGap => "e.g. http://airgap.internal:8000/v1",
        ModelBridgeTarget.Azure => "https://<resource>.services.ai.azure.com/anthropic",
        _ => EffectiveProvider == ModelProvider.Anthropic ? AnthropicDefaultBaseUrl : "https://openrouter.ai/api/v1"
    };

    string UrlHelp => _target switch
    {
        ModelBridgeTarget.AirGap => "The base URL of your BridaVan AirGap Hosting — for an OpenAI-compatible model it ends in /v1.",
        ModelBridgeTarget.Azure => "Your Foundry resource's endpoint — ending in /anthropic for Claude models, /openai/v1 for the others.",
        _ => EffectiveProvider == ModelProvider.Anthropic
            ? "Leave blank for Anthropic's own API, or enter an Anthropic-compatible gateway."
            : "An OpenAI-compatible base URL, ending in /v1 (e.g. OpenRouter or OpenAI)."
    };

    string ModelPlaceholder => _target switch
    {
        ModelBridgeTarget.AirGap => "e.g. Qwen/Qwen3-VL-235B-A22B-Instruct",
        ModelBridgeTarget.Azure => "Your deployment name, e.g. claude-sonnet-5-5",
        ModelBridgeTarget.Vertex => "e.g. claude-sonnet-5-5 or google/gemini-2.5-flash",
        _ => "e.g. claude-sonnet-5-5"
    };

    async Task SelectTabAsync(BridgeTab tab)
    {
        // Disabled and coming-soon cards ignore picks.
        if (IsDisabled(tab)) return;
        _error = null;
        if (tab.Inference)
        {
            // Re-picking the inference tab raises no second InferenceSelectedChanged.
            if (_inference) return;
            _inference = true;
            await InferenceSelectedChanged.InvokeAsync(true);
        }
        else if (tab.Group)
        {
            _inference = false;
            // Clicking the ModelBridge group from AirGap returns to the last bridge provider used,
            // Other by default. Clicking it while already on a provider leaves that provider.
            if (_target == ModelBridgeTarget.AirGap) _target = _bridgeTarget;
        }
        else if (tab.Target is { } target)
        {
            _inference = false;
            _target = target;
            if (target is not ModelBridgeTarget.AirGap) _bridgeTarget = target;
        }
    }

    bool _inference;
    bool? _inferenceParameter;

    protected override void OnParametersSet()
    {
        // The inference tab is chosen when the host asks for it, or forced when the own-model tabs
        // are unavailable. Without InferenceContent it is never chosen.
        var inference = InferenceContent is not null && (InferenceSelected || !OwnModelAvailable);
        // Adopt the host's choice only when it differs from the last value seen, so a re-render
        // that passes the same parameters does not pull the user off a tab they just clicked.
        // _inferenceParameter starts null, so the first call always applies it.
        if (_inferenceParameter != inference) _inference = inference;
        _inferenceParameter = inference;
    }

    // A stored Vertex provider always reopens on the Vertex tab.
    static ModelBridgeTarget RestoredTarget(ModelProviderSettings s) =>
        s.Provider == ModelProvider.Vertex ? ModelBridgeTarget.Vertex : s.BridgeTarget;

    async Task NotifySavedAsync()
    {
        if (InferenceContent is not null)
        {
            _inference = false;
            // Record the new state as already seen, so the next OnParametersSet does not flip
            // straight back. If the host keeps passing InferenceSelected as true, the computed
            // value differs from this false and the form returns to the inference tab.
            _inferenceParameter = false;
            await InferenceSelectedChanged.InvokeAsync(false);
        }
        await OnSaved.InvokeAsync();
    }

    void OnVertexKeyChosen(VertexKeyFile key)
    {
        _error = null;
        _vertexKey = key;
        // A project ID from the key file fills only an empty field, never one the user typed.
        if (string.IsNullOrWhiteSpace(_vertexProject) && key.ProjectId is { } project) _vertexProject = project;
    }

    // Only Vertex spells Claude models its own way, so only there is there anything to translate.
    string? VertexSpelling => IsVertex ? VlmProviderFactory.VertexClaudeSpelling(_modelId) : null;

    // Names the account behind the stored Vertex key, so the field can say which one is saved.
    async Task RestoreVertexKeyAsync(ModelProviderSettings s)
    {
        // Only a stored Vertex provider with a key on file has an account to name. A key file that
        // fails to parse leaves the name unset, and the field then says "a saved key".
        if (s.Provider != ModelProvider.Vertex || !s.HasApiKey) return;
        if (VertexKeyFile.TryRead(await Config!.GetVertexCredentialsAsync() ?? "", out var key, out _))
            _savedVertexAccount = key.Account;
    }

    // Clearing a freshly picked file only drops that pick; with none picked, the saved key
    // is dropped on the next save.
    void OnVertexKeyCleared()
    {
        _error = null;
        if (_vertexKey is not null) { _vertexKey = null; return; }
        _dropSavedKey = true;
    }

    void OnProtocolChanged(string value) =>
        _protocolOverride = Enum.TryParse<ModelProvider>(value, out var p) ? p : null;

    static string ProtocolOptionLabel(string value) =>
        Enum.TryParse<ModelProvider>(value, out var p) ? ProtocolLabel(p) : "Auto — from the model name (recommended)";

    static string CoordinateSystemLabel(CoordinateSystemSetting system) => system switch
    {
        CoordinateSystemSetting.Pixel => "Absolute screenshot pixels",
        CoordinateSystemSetting.Grid1000 => "1000 × 1000 normalised grid",
        CoordinateSystemSetting.Normalized => "Normalised 0–1 floats",
        _ => "Auto — detect from model (recommended)"
    };

    string UrlLabel => _target == ModelBridgeTarget.Azure ? "Endpoint" : "Base URL";

    async Task SaveAsync()
    {
        // Without a config there is nothing to save into, but the host is still told the form
        // finished.
        _error = null; if (Config is null) { await OnSaved.InvokeAsync(); return; }
        var endpoint = _endpoint.Trim();
        var key = await EffectiveKeyAsync();
        // Null when the box is blank, so the stored key is not replaced, as the field's "leave
        // blank to keep" text says. The effective key above is used only for validation and the
        // required check.
        var keyToPersist = string.IsNullOrWhiteSpace(_apiKey) ? null : _apiKey.Trim();
        var overrides = ReadOverrides();
        // Required fields are checked before going busy, so a missing field shows an error without
        // a validation round trip.
        _error = MissingField(endpoint, key);
        if (_error is not null) return;
        if (IsVertex) { await SaveVertexAsync(overrides); return; }
        if (EffectiveProvider == ModelProvider.Anthropic) { await SaveAnthropicAsync(endpoint, key, keyToPersist, overrides); return; }
        await SaveOpenAiCompatibleAsync(endpoint, key, keyToPersist, overrides);
    }

    // What gets sent for authentication: the typed key, or — once a key is stored
    // and the box left empty — the stored one, which is what the button promises.
    async Task<string?> EffectiveKeyAsync() => string.IsNullOrWhiteSpace(_apiKey)
        ? HasKeyForTab ? await Config!.GetApiKeyAsync() : null
        : _apiKey.Trim();

    string? MissingField(string endpoint, string? key)
    {
        // The model is checked first, then Vertex's own fields in place of URL and key.
        if (string.IsNullOrWhiteSpace(_modelId)) return "A model is required.";
        if (IsVertex) return MissingVertexField();
        // The message names the field the way the current tab labels it.
        if (UrlRequired && string.IsNullOrWhiteSpace(endpoint)) return _target == ModelBridgeTarget.Azure ? "An endpoint is required." : "A base URL is required.";
        if (KeyRequired && string.IsNullOrWhiteSpace(key)) return "An API key is required.";
        return null;
    }

    string? MissingVertexField()
    {
        if (string.IsNullOrWhiteSpace(_vertexProject)) return "A Google Cloud project ID is required.";
        if (string.IsNullOrWhiteSpace(_vertexLocation)) return "A location is required.";
        return null;
    }

    // The image and truncation overrides typed into the tuning fields.
    ModelOverrides ReadOverrides() =>
        ModelTuningSections.OverridesOf(_maxEdge, ShowTruncation, _maxInputTokens, _truncationPercent);

    // ── Anthropic protocol: Messages API, with an optional proxy URL ───────
    async Task SaveAnthropicAsync(string endpoint, string? key, string? keyToPersist, ModelOverrides overrides)
    {
        var modelId = _modelId.Trim();
        if (IsDefaultAnthropicBaseUrl(endpoint)) endpoint = "";
        await SetBusyAsync(true);
        try
        {
            if (Sp.GetService<ModelProviderValidator>() is { } v)
            {
                var probe = await v.ValidateAnthropicAsync(endpoint, key, modelId);
                // Returning here still runs the finally block, so busy is cleared. Nothing has
                // been persisted and no rates are saved.
                if (!probe.Ok) { _error = probe.Error ?? "Validation failed."; return; }
            }
            if (await PersistAsync(ModelProvider.Anthropic, modelId, endpoint, keyToPersist, overrides))
            {
                // KeyRequired holds on the Anthropic path, so MissingField has already ensured a
                // typed or reused key. A key is therefore on file.
                _hasKey = true;
                await NotifySavedAsync();
            }
        }
        finally { await SetBusyAsync(false); }
    }

    // ── OpenAI-compatible protocol ─────────────────────────────────────────
    async Task SaveOpenAiCompatibleAsync(string endpoint, string? key, string? keyToPersist, ModelOverrides overrides)
    {
        var model = _modelId.Trim();
        await SetBusyAsync(true);
        try
        {
            if (Sp.GetService<ModelProviderValidator>() is { } v)
            {
                var probe = await v.ValidateOpenAiCompatibleAsync(endpoint, key, model);
                if (!probe.Ok) { _error = probe.Error ?? "Validation failed."; return; }
            }
            if (await PersistAsync(ModelProvider.OpenAICompatible, model, endpoint, keyToPersist, overrides))
            {
                // On the OpenAI-compatible path the key is optional, so the saved-key state
                // follows whether a key was typed or reused.
                _hasKey = !string.IsNullOrWhiteSpace(key);
                await NotifySavedAsync();
            }
        }
        finally { await SetBusyAsync(false); }
    }

    // ── Vertex AI protocol ─────────────────────────────────────────────────
    async Task SaveVertexAsync(ModelOverrides overrides)
    {
        var model  = _modelId.Trim();
        var project = _vertexProject.Trim();
        var location = _vertexLocation.Trim();
        // A freshly picked key file wins. Otherwise the stored credentials are reused only while
        // they still apply to the form; failing both, null.
        var credentials = _vertexKey?.Json ?? (HasKeyForTab ? await Config!.GetVertexCredentialsAsync() : null);
        await SetBusyAsync(true);
        try
        {
            if (Sp.GetService<ModelProviderValidator>() is { } v)
            {
                var probe = await v.ValidateVertexAsync(project, location, credentials, model);
                if (!probe.Ok) { _error = probe.Error ?? "Validation failed."; return; }
            }
            // Vertex keeps no endpoint or API key. Its credentials travel as NewVertexCredentials
            // in ApplyAsync.
            if (await PersistAsync(ModelProvider.Vertex, model, "", apiKey: null, overrides))
            {
                AfterVertexSaved(credentials);
                await NotifySavedAsync();
            }
        }
        finally { await SetBusyAsync(false); }
    }

    void AfterVertexSaved(string? credentials)
    {
        _hasKey = credentials is not null;
        // The account name follows a newly uploaded key. With no credentials at all it is cleared;
        // otherwise the stored name stays.
        if (_vertexKey is { } key) _savedVertexAccount = key.Account;
        else if (credentials is null) _savedVertexAccount = null;
        _dropSavedKey = false;
        // Clearing the pick means a later save sends no new credentials unless another file is
        // chosen.
        _vertexKey = null;
    }

    async Task<bool> PersistAsync(ModelProvider provider, string modelId, string endpoint, string? apiKey, ModelOverrides overrides)
    {
        var isVertex = provider == ModelProvider.Vertex;
        try
        {
            var applied = await ApplyAsync(provider, modelId, endpoint, apiKey, overrides, isVertex);
            // Hosts hear about shadowing only when at least one source outranks the one just
            // saved.
            if (applied.Shadowed.Count > 0) await OnShadowed.InvokeAsync(applied.Shadowed);
        }
        catch (ModelChangedElsewhereException e)
        {
            // The model was changed elsewhere meanwhile — report it instead of overwriting.
            _error = e.Message;
            // Returning false skips the rates, keeps the typed key and leaves the host
            // un-notified.
            return false;
        }
        _dropSavedKey = false;
        // Re-read so HasKeyForTab and the next apply's Opened reflect what was just written, not
        // what the form first loaded.
        _stored = await Config!.ReadAsync();
        // Rates are written only after the model itself has been applied.
        await SaveRatesAsync(modelId);
        // Clears the typed key, so the field now shows the key as saved and blank means keep.
        _apiKey = "";
        return true;
    }

    Task<ModelApplied> ApplyAsync(ModelProvider provider, string modelId, string endpoint, string? apiKey, ModelOverrides overrides, bool isVertex) =>
        Config!.ApplyAsync(new ModelApply(provider, modelId, endpoint, _target,
            isVertex ? new VertexTarget(_vertexProject.Trim(), _vertexLocation.Trim()) : null)
        {
            // The key fields are exclusive: a Vertex apply never carries an API key, and any other
            // apply never carries or drops Vertex credentials.
            CoordinateSystem = _coordinateSystem, UseNativeScreenshot = _nativeScreenshot,
            Overrides = overrides, NewApiKey = isVertex ? null : apiKey,
            NewVertexCredentials = isVertex ? _vertexKey?.Json : null,
            DropVertexCredentials = isVertex && _dropSavedKey,
            Opened = _stored, Validated = true
        });

    // A model with nothing entered still gets a pricing entry — all-zero is how
    // "no charge" is recorded, and a missing row can mean either that or "not
    // priced yet".
    async Task SaveRatesAsync(string modelId)
    {
        if (Pricing is null || string.IsNullOrWhiteSpace(modelId)) return;
        // Rates never shown for this model are taken from its own record, not the previous model's.
        if (!_ratesOpen && modelId != _ratesFor)
        {
            _rateInput = _rateOutput = _rateCacheWrite = _rateCacheRead = 0;
            if ((await Pricing.ReadAsync()).TryGetValue(modelId, out var rate))
            {
                _rateInput = rate.InputPerMTok;
                _rateOutput = rate.OutputPerMTok;
                _rateCacheWrite = rate.CacheWritePerMTok;
                _rateCacheRead = rate.CacheReadPerMTok;
            }
        }
        _ratesFor = modelId;
        await Pricing.SetAsync(modelId, new ModelRate(_rateInput, _rateOutput, _rateCacheWrite, _rateCacheRead));
    }

    async Task RemoveAsync()
    {
        if (Config is null) return;
        await Config.ResetAsync();
        // Re-read so HasKeyForTab checks against the reset settings.
        _stored = await Config.ReadAsync();
        _apiKey = "";
        _hasKey = false;
        // Own-model fields return to their defaults, while the inference tab's tuning and the
        // model id stay as they are.
        _target = ModelBridgeTarget.Other;
        _vertexProject = _vertexLocation = "";
        _vertexKey = null; _savedVertexAccount = null; _dropSavedKey = false;
        _protocolOverride = null; _protocolOpen = false;
        _endpoint = "";
        _coordinateSystem = default;
        _maxEdge = "";
        _nativeScreenshot = false;
        _ratesOpen = false;
        _rateInput = _rateOutput = _rateCacheWrite = _rateCacheRead = 0;
        // Truncation returns to the component defaults rather than to blank fields.
        _maxInputTokens = ModelTuningSections.MaxInputTokensOf(null);
        _truncationPercent = ModelTuningSections.DefaultTruncationPercent;
        await OnRemoved.InvokeAsync();
    }

    [Parameter] public string SubmitLabel { get; set; } = "Save";
    readonly LoopHandlers _loop = new();

    // One tab per way of running a model — clicking one is the decision to use it.
    const string BridgeIcon = "modelbridge";

    static readonly BridgeTab InferenceTab = new(
        "inference", "BridaVan Inference", "sparkles", null,
        "BridaVan's hosted models, billed to your workspace — nothing to set up.")
    { Inference = true };

    // Reached only once a provider below is chosen: ModelBridge says where the model runs, those say which one.
    static readonly BridgeTab ModelBridgeTab = new(
        "modelbridge", "BridaVan ModelBridge", "modelbridge", null,
        "Bring your own model — from your cloud account or any compatible API.")
    { Group = true };

    /// <summary>
    /// Entries with a null Target, Bedrock here, render as coming soon and can never be selected.
    /// </summary>
    static readonly BridgeTab[] Tabs =
    [
        new("airgap", "BridaVan AirGap", "server", ModelBridgeTarget.AirGap,
            "A model on your BridaVan AirGap Hosting, inside your own network. Screenshots and prompts never leave it."),
        new("bedrock", "AWS Bedrock", "box", null, "Models served from your own AWS account through Amazon Bedrock."),
        new("azure", "Azure AI Foundry", "cloud", ModelBridgeTarget.Azure,
            "Models deployed in your Azure AI Foundry resource — Claude and OpenAI-compatible models alike."),
        new("vertex", "Vertex AI", "globe", ModelBridgeTarget.Vertex,
            "Claude, Gemini and other models served from your own Google Cloud project through Vertex AI,"
            + " in the location you choose."),
        new("other", "Other", "plug", ModelBridgeTarget.Other,
            "Any Anthropic- or OpenAI-compatible API — OpenRouter, Anthropic or OpenAI directly, or your own gateway."),
    ];

    private sealed record BridgeTab(
        string Id,
        string Label,
        string Icon,
        ModelBridgeTarget? Target,
        string Blurb)
    {
        // No target and nothing open — a provider worth surfacing that isn't
        // integrated yet, rendered dimmed with a "Coming soon" note.
        public bool ComingSoon => Target is null && !Inference && !Group;
        public bool Inference { get; init; }
        public bool Group { get; init; }
    }
}
