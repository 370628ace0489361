using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.DeviceCenter.Components.ProfileFields;
using BridaVan.Devices.Profiles;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;

namespace BridaVan.Devices.DeviceCenter.Components.ProfileEditors;

public partial class CompanionProfileEditor : ProfileEditorBase
{
    /// <summary>
    /// Connect default taken from a fresh spec with no overrides. It is passed to the timeout
    /// fields so they can show what applies when no timeout is set.
    /// </summary>
    private static readonly TimeSpan ConnectDefault = new CompanionClientSpec().ConnectLimit();
    private bool _showCaptureSettings;
    /// <summary>
    /// Stays null until an existing companion device is loaded. Build trims it with ?. so a null
    /// host reaches the spec as null.
    /// </summary>
    private string _companionHost = null!;
    private int _xMin;
    private int _yMin;
    private int _xMax;
    private int _yMax;

    private string _model = "iphone-16";
    private int? _connectTimeoutMs;
    private int _companionPort = CompanionClientSpec.DefaultCompanionPort;
    private string _captureLabel = "USB Video: USB Video";

    private int _captureWidth = 1920;
    private int _captureHeight = 1080;
    private int _screenWidth = 393;
    private int _screenHeight = 852;
    private int _controllerPort = AgentOSClientSpec.DefaultControllerPort;
    private bool _regionSeeded;

    /// <summary>
    /// Copies the stored device into the fields. The screen region is not set here; OnParametersSet
    /// seeds it once these sizes are in place.
    /// </summary>
    protected override void OnInitialized()
    {
        // Taken before the type check, so the timeout is kept even when the initial device uses
        // another client type.
        _connectTimeoutMs = InitialConnectTimeoutMs;

        // For a new device, or one driven by another client, the field defaults above stay as they
        // are.
        if (InitialDevice is not { Client: CompanionClientSpec companion })
        {
            return;
        }

        // An unknown stored model id is replaced by the fallback for the stored platform. After
        // loading, _model is therefore always an id that Find knows.
        _model = (CompanionDeviceModels.Find(companion.Model)
                  ?? CompanionDeviceModels.FallbackFor(companion.Platform)).Id;
        _companionHost = companion.CompanionHost;
        _companionPort = companion.CompanionPort;
        _captureLabel = companion.CaptureLabel;
        (_captureWidth, _captureHeight) = (companion.CaptureResolution.Width, companion.CaptureResolution.Height);
        (_screenWidth, _screenHeight) = (companion.ScreenResolution.Width, companion.ScreenResolution.Height);
        _controllerPort = companion.ControllerPort;
    }

    /// <summary>
    /// Runs after OnInitialized and again on every parameter update. The flag limits region seeding
    /// to the first call, so later updates never overwrite a region the user has typed.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (_regionSeeded)
        {
            return;
        }

        // Set before the branch, so both the stored-region path and the Recenter path count as
        // seeded.
        _regionSeeded = true;

        // A stored region wins. A companion spec whose ScreenRegion is null falls through to
        // Recenter, like a new device.
        if (InitialDevice?.Client is CompanionClientSpec { ScreenRegion: { } region })
        {
            (_xMin, _yMin, _xMax, _yMax) = (region.XMin, region.YMin, region.XMax, region.YMax);
            return;
        }

        // Centers from the capture and screen sizes OnInitialized loaded, or from the defaults,
        // e.g. 1920x1080 capture with a 393x852 viewport.
        Recenter();
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Sections.SectionContent>(0);
        // Content renders wherever the SectionOutlet with this exact name sits. A renamed section
        // shows nothing.
        __builder.AddComponentParameter(1, "SectionName", "bridavan-device-editor-connection");
        __builder.AddAttribute(2, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<global::BlazorBlueprint.Components.BbField>(3);
            __builder2.AddComponentParameter(4, "Class", "col-span-2");
            __builder2.AddAttribute(5, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<global::BlazorBlueprint.Components.BbFieldLabel>(6);
                __builder3.AddComponentParameter(7, "For", "companion-device");
                __builder3.AddAttribute(8, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.AddContent(9, "Device");
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(10, "\n        ");
                __builder3.OpenComponent<global::BlazorBlueprint.Components.BbSelect<string>>(11);
                __builder3.AddComponentParameter(12, "Value", _model);
                __builder3.AddComponentParameter(13, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, new global::System.Action<string>(SelectModel)));
                // ModelLabel maps the selected id back to a display name for the trigger.
                __builder3.AddComponentParameter(14, "DisplayTextSelector", (global::System.Func<string, string>)(ModelLabel));
                __builder3.AddAttribute(15, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.OpenComponent<global::BlazorBlueprint.Components.BbSelectTrigger<string>>(16);
                    __builder4.AddComponentParameter(17, "id", "companion-device");
                    __builder4.AddComponentParameter(18, "aria-label", "Device");
                    __builder4.AddComponentParameter(19, "Class", "w-full");
                    __builder4.AddAttribute(20, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) => {
                        __builder5.OpenComponent<global::BlazorBlueprint.Components.BbSelectValue>(21);
                        __builder5.CloseComponent();
                    }));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(22, "\n            ");
                    __builder4.OpenComponent<global::BlazorBlueprint.Components.BbSelectContent<string>>(23);
                    __builder4.AddAttribute(24, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) => {
                        // Only models in All are offered. A stored id that is not in All cannot be
                        // picked again once changed.
                        foreach (var model in CompanionDeviceModels.All)
                        {
                            __builder5.OpenComponent<global::BlazorBlueprint.Components.BbSelectItem<string>>(25);
                            __builder5.AddComponentParameter(26, "Value", model.Id);
                            __builder5.AddComponentParameter(27, "Text", model.Name);
                            __builder5.CloseComponent();
                        }
                    }));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(28, "\n\n    ");
            // The viewport and capture size fields pass recenter: true, so editing any of them
            // replaces the current region with a centered one and discards hand-typed
            // xmin/xmax/ymin/ymax.
            __builder2.AddContent(29, IntField("companion-viewport-width", "Viewport width", _screenWidth, v => _screenWidth = v, "1", null, true));
            __builder2.AddMarkupContent(30, "\n    ");
            __builder2.AddContent(31, IntField("companion-viewport-height", "Viewport height", _screenHeight, v => _screenHeight = v, "1", null, true));
            __builder2.AddMarkupContent(32, "\n\n    ");
            __builder2.OpenComponent<global::BlazorBlueprint.Components.BbField>(33);
            __builder2.AddAttribute(34, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<global::BlazorBlueprint.Components.BbFieldLabel>(35);
                __builder3.AddComponentParameter(36, "For", "companion-host");
                __builder3.AddAttribute(37, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.AddContent(38, "BridaVan Companion address");
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(39, "\n        ");
                __builder3.OpenComponent<global::BridaVan.DesignSystem.Components.CodeInput>(40);
                __builder3.AddComponentParameter(41, "Id", "companion-host");
                __builder3.AddComponentParameter(42, "Placeholder", "e.g. 192.168.178.40");
                __builder3.AddComponentParameter(43, "UpdateTiming", UpdateTiming.Immediate);
                __builder3.AddComponentParameter(44, "Value", _companionHost);
                __builder3.AddComponentParameter(45, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, new global::System.Action<string>((v) => _companionHost = v)));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(46, "\n\n    ");
            // The 1 and 65535 limits are only input attributes. SetInt stores any integer that
            // parses, so the range is not enforced here.
            __builder2.AddContent(47, IntField("companion-port", "BridaVan Companion port", _companionPort, v => _companionPort = v, "1", "65535"));
            __builder2.AddMarkupContent(48, "\n\n    ");
            __builder2.OpenComponent<global::BridaVan.DesignSystem.Components.Disclosure>(49);
            __builder2.AddComponentParameter(50, "Label", "Capture settings");
            __builder2.AddComponentParameter(51, "Class", "col-span-2");
            __builder2.AddComponentParameter(52, "BodyClass", "grid grid-cols-2 gap-3");
            __builder2.AddComponentParameter(53, "Open", _showCaptureSettings);
            // Two-way bound so the disclosure keeps its open state across re-renders.
            __builder2.AddComponentParameter(54, "OpenChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _showCaptureSettings = __value, _showCaptureSettings)));
            __builder2.AddAttribute(55, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) => {
                __builder3.OpenComponent<global::BlazorBlueprint.Components.BbField>(56);
                __builder3.AddComponentParameter(57, "Class", "col-span-2");
                __builder3.AddAttribute(58, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) => {
                    __builder4.OpenComponent<global::BlazorBlueprint.Components.BbFieldLabel>(59);
                    __builder4.AddComponentParameter(60, "For", "companion-capture");
                    __builder4.AddAttribute(61, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) => {
                        __builder5.AddContent(62, "Capture device");
                    }));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(63, "\n            ");
                    __builder4.OpenComponent<global::BridaVan.DesignSystem.Components.CodeInput>(64);
                    __builder4.AddComponentParameter(65, "Id", "companion-capture");
                    __builder4.AddComponentParameter(66, "Placeholder", "e.g. USB Video: USB Video");
                    __builder4.AddComponentParameter(67, "UpdateTiming", UpdateTiming.Immediate);
                    __builder4.AddComponentParameter(68, "Value", _captureLabel);
                    __builder4.AddComponentParameter(69, "ValueChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, new global::System.Action<string>((v) => _captureLabel = v)));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(70, "\n            ");
                    __builder4.OpenComponent<global::BlazorBlueprint.Components.BbFieldDescription>(71);
                    __builder4.AddAttribute(72, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) => {
                        __builder5.AddContent(73, "The name ");
                        __builder5.AddMarkupContent(74, "<span class=\"font-mono\">v4l2-ctl --list-devices</span> prints on the BridaVan Companion.");
                    }));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(75, "\n\n        ");
                __builder3.AddContent(76, IntField("companion-capture-width", "Capture width", _captureWidth, v => _captureWidth = v, "1", null, true));
                __builder3.AddMarkupContent(77, "\n        ");
                __builder3.AddContent(78, IntField("companion-capture-height", "Capture height", _captureHeight, v => _captureHeight = v, "1", null, true));
                __builder3.AddMarkupContent(79, "\n        ");
                // The region fields do not recenter. Editing them only changes that one bound, and
                // nothing here keeps xmin below xmax or inside the capture size.
                __builder3.AddContent(80, IntField("companion-xmin", "xmin", _xMin, v => _xMin = v, "0"));
                __builder3.AddMarkupContent(81, "\n        ");
                __builder3.AddContent(82, IntField("companion-xmax", "xmax", _xMax, v => _xMax = v, "0"));
                __builder3.AddMarkupContent(83, "\n        ");
                __builder3.AddContent(84, IntField("companion-ymin", "ymin", _yMin, v => _yMin = v, "0"));
                __builder3.AddMarkupContent(85, "\n        ");
                __builder3.AddContent(86, IntField("companion-ymax", "ymax", _yMax, v => _yMax = v, "0"));
                __builder3.AddMarkupContent(87, "\n\n        ");
                __builder3.OpenElement(88, "div");
                __builder3.AddAttribute(89, "class", "col-span-2 flex flex-col gap-1.5");
                __builder3.AddMarkupContent(90, "<span class=\"text-sm font-medium\">What the values mean</span>\n            ");
                __builder3.OpenComponent<global::BridaVan.Devices.DeviceCenter.Components.ProfileFields.CompanionScreenLegend>(91);
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(92, "\n            ");
                __builder3.AddMarkupContent(93, "<span class=\"text-xs text-muted-foreground\">\n                Capture width and height: a resolution the capture card supports. xmin, xmax, ymin, ymax:\n                where the phone's viewport sits in the capture image, in capture pixels from its top-left corner.\n            </span>");
                __builder3.CloseElement();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(94, "\n\n");
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Sections.SectionContent>(95);
        __builder.AddComponentParameter(96, "SectionName", "bridavan-device-editor-timeouts");
        __builder.AddAttribute(97, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) => {
            __builder2.OpenComponent<global::BridaVan.Devices.DeviceCenter.Components.ProfileFields.TimeoutFields>(98);
            __builder2.AddComponentParameter(99, "ConnectDefault", ConnectDefault);
            __builder2.AddComponentParameter(100, "ConnectTimeoutMs", _connectTimeoutMs);
            __builder2.AddComponentParameter(101, "ConnectTimeoutMsChanged", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int?>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _connectTimeoutMs = __value, _connectTimeoutMs)));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// A null id is looked up as "". An id unknown to the model list is shown raw, and a null id
    /// shows as an empty string.
    /// </summary>
    private static string ModelLabel(string id) =>
        CompanionDeviceModels.Find(id ?? "")?.Name ?? id ?? "";

    private void SelectModel(string id)
    {
        // A null selection falls back to the same model id as the field default.
        _model = id ?? "iphone-16";
        // Changing the model resets the viewport to that model's size and recenters the region.
        OnModelChanged();
    }

    /// <summary>
    /// Builds one labelled numeric input. min and max are passed as strings; when max is null, no
    /// upper bound is given. With recenter set, each accepted value also recenters the region.
    /// </summary>
    private RenderFragment IntField(string id, string label, int value, Action<int> set, string min, string? max = null, bool recenter = false) =>
        __builder =>
        {
            __builder.OpenComponent<BbField>(102);
            __builder.AddAttribute(103, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<BbFieldLabel>(104);
                field.AddComponentParameter(105, "For", id);
                field.AddAttribute(106, "ChildContent", (RenderFragment)(text => text.AddContent(107, label)));
                field.CloseComponent();
                field.AddMarkupContent(108, "\n            ");
                field.OpenComponent<global::BridaVan.DesignSystem.Components.CodeInput>(109);
                field.AddComponentParameter(110, "Id", id);
                field.AddComponentParameter(111, "Type", InputType.Number);
                field.AddComponentParameter(112, "min", min);
                field.AddComponentParameter(113, "max", max);
                field.AddComponentParameter(114, "AriaLabel", label);
                field.AddComponentParameter(115, "Value", NumberField.Format(value));
                field.AddComponentParameter(116, "ValueChanged", EventCallback.Factory.Create<string>(this, (v) => SetInt(v, set, recenter)));
                field.CloseComponent();
            }));
            __builder.CloseComponent();
        };

    /// <summary>
    /// Text that does not parse is dropped without feedback, and the field keeps its last accepted
    /// value.
    /// </summary>
    private void SetInt(string text, Action<int> set, bool recenter)
    {
        if (!NumberField.TryRead(text, out var parsed))
        {
            return;
        }

        set(parsed);
        // Recenters only after the new value is stored, so the region is computed from the updated
        // size.
        if (recenter)
        {
            Recenter();
        }
    }

    private void OnModelChanged()
    {
        // A model without a viewport keeps the current screen size, but the region is still
        // recentered.
        if (CompanionDeviceModels.Find(_model)?.Viewport is { } viewport)
        {
            (_screenWidth, _screenHeight) = (viewport.Width, viewport.Height);
        }

        Recenter();
    }

    /// <summary>
    /// Overwrites all four region bounds with the default region for the current capture and screen
    /// sizes. Any manual region is lost.
    /// </summary>
    private void Recenter()
    {
        var region = CompanionClientSpec.DefaultRegion(
            new PixelSize(_captureWidth, _captureHeight),
            new PixelSize(_screenWidth, _screenHeight));
        (_xMin, _yMin, _xMax, _yMax) = (region.XMin, region.YMin, region.XMax, region.YMax);
    }

    public override ProfileBuildResult Build(string id, string name, string description, string devicePrompt)
    {
        // The fallback only supplies the platform. Model below still carries the raw _model
        // string, even if it is unknown.
        var model = CompanionDeviceModels.Find(_model) ?? CompanionDeviceModels.FallbackFor(CompanionPlatform.Ios);
        return DeviceDrafts.Companion(
            Identity(id, name, description, devicePrompt, _connectTimeoutMs),
            new CompanionClientSpec
            {
                Platform = model.Platform,
                Model = _model,
                CompanionHost = _companionHost?.Trim(),
                CompanionPort = _companionPort,
                CaptureLabel = _captureLabel?.Trim(),
                CaptureResolution = new PixelSize(_captureWidth, _captureHeight),
                ScreenResolution = new PixelSize(_screenWidth, _screenHeight),
                ScreenRegion = new PixelRegion(_xMin, _yMin, _xMax, _yMax),
                ControllerPort = _controllerPort,
                ConnectTimeoutMs = _connectTimeoutMs,
            });
    }
}
