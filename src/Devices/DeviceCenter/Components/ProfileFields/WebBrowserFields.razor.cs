using BridaVan.Devices.Declarations.Specs;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Devices.DeviceCenter.Components.ProfileFields;

/// <summary>A web browser device: engine, visibility, start URL, window size and downloads.</summary>
public class WebBrowserFields : ComponentBase
{
    /// <summary>The name of the folder downloads go to unless the user names another.</summary>
    private const string DefaultFolderName = "downloads";

    /// <summary>The window-size choice that leaves the size to the browser.</summary>
    private const string DefaultId = "default";

    private const string CustomId = "custom";
    private static readonly (string id, string label, PixelSize size)[] Presets =
    [
        ("laptop-13", "Laptop 13″", new PixelSize(1280, 800)),
        ("laptop-15", "Laptop 15″", new PixelSize(1440, 900)),
        ("desktop-full-hd", "Desktop Full HD", new PixelSize(1920, 1080)),
        ("tablet", "Tablet", new PixelSize(820, 1180)),
    ];

    /// <summary>
    /// Menu order is the default first, then the presets in declared order, then custom. PresetId
    /// and PickPresetAsync rely on every entry here being either one of the two sentinels or a
    /// preset id.
    /// </summary>
    private static readonly string[] Choices = new List<string> { DefaultId }
        .Concat(Presets.Select(p => p.id)).Concat([CustomId]).ToArray();
    private static readonly (string value, string label)[] Browsers =
    [
        ("chromium", "Chromium"),
        ("firefox", "Firefox"),
        ("webkit", "WebKit"),
    ];

    /// <summary>The folder downloads go to when no other is set.</summary>
    private static readonly string DefaultDownloadDirectory =
        $"${{run.agent-workspace}}/{DefaultFolderName}";

    [Parameter] public string Browser { get; set; } = "chromium";
    [Parameter] public EventCallback<string> BrowserChanged { get; set; }

    [Parameter] public bool Headless { get; set; }
    [Parameter] public EventCallback<bool> HeadlessChanged { get; set; }

    [Parameter] public string StartUrl { get; set; } = "";
    [Parameter] public EventCallback<string> StartUrlChanged { get; set; }

    [Parameter] public PixelSize? WindowSize { get; set; }
    [Parameter] public EventCallback<PixelSize?> WindowSizeChanged { get; set; }

    /// <summary>The preset id <see cref="WindowSize"/> matches: a preset, the default when no size is
    /// set, or the custom sentinel for anything else.</summary>
    private string PresetId =>
        WindowSize is { } size ? Presets.FirstOrDefault(p => p.size == size).id ?? CustomId : DefaultId;

    /// <summary>
    /// A preset id gives its label with the size, for example "Laptop 13″ (1280 × 800)". An unknown
    /// id finds only the default tuple, whose fields are null, so the pattern fails and the id is
    /// shown as is. A null id is shown as "".
    /// </summary>
    private static string PresetLabel(string id) =>
        id switch
        {
            DefaultId => "Default",
            CustomId => "Custom",
            _ => Presets.FirstOrDefault(p => p.id == id) is ({ } _, { } label, { } size)
                ? $"{label} ({size.Width} × {size.Height})"
                : id ?? "",
        };

    /// <summary>
    /// The id always comes from Choices, so the last arm always finds a preset. First would throw
    /// on any other id.
    /// </summary>
    private Task PickPresetAsync(string id) => id switch
    {
        // A visible browser the user sizes by hand.
        DefaultId => WindowSizeChanged.InvokeAsync(null),

        // Keeps the current size when the user switches to custom and then edits it.
        CustomId => WindowSizeChanged.InvokeAsync(WindowSize ?? WebClientSpec.DefaultWindowSize),

        _ => WindowSizeChanged.InvokeAsync(Presets.First(p => p.id == id).size),
    };

    /// <summary>
    /// Text that NumberField cannot read raises no change, so the size stays as it was. The field
    /// keeps showing the previous number on the next render.
    /// </summary>
    private Task SetWindowSizeAsync(string text, Func<int, PixelSize> with) =>
        NumberField.TryRead(text, out var number) ? WindowSizeChanged.InvokeAsync(with(number)) : Task.CompletedTask;

    /// <summary>Where the browser saves downloads, or <c>null</c> for its temporary folder.</summary>
    [Parameter] public string? DownloadDirectory { get; set; }
    [Parameter] public EventCallback<string?> DownloadDirectoryChanged { get; set; }

    /// <summary>
    /// GetService returns null when no IFolderPicker is registered. In that case FolderBrowse is
    /// null and the folder field gets no browse action.
    /// </summary>
    [Inject] private IServiceProvider Sp { get; set; } = null!;

    /// <summary>Opens the folder chooser, or <c>null</c> where there is no picker to offer.</summary>
    private Func<string, Task<string?>>? FolderBrowse =>
        Sp.GetService<IFolderPicker>()?.AsBrowse("Download folder");

    /// <summary>
    /// An engine not in Browsers is labelled with its own value, so a stored value outside the list
    /// still shows. A null value shows as "".
    /// </summary>
    private static string BrowserLabel(string value) =>
        Browsers.FirstOrDefault(b => b.value == value).label ?? value ?? "";

    /// <summary>Whether the user keeps the downloads instead of dropping them on close.</summary>
    private bool Declared => DownloadDirectory is not null;

    /// <summary>
    /// When no folder is declared this shows the default path, "${run.agent-workspace}/downloads".
    /// The doubled braces in the interpolated string produce a single literal pair.
    /// </summary>
    private string DownloadPath => DownloadDirectory ?? DefaultDownloadDirectory;

    /// <summary>
    /// Ticking the box declares the default folder, and unticking sends null. Declared is derived
    /// only from null versus non-null, so the checkbox and the path field stay in step.
    /// </summary>
    private Task ToggleAsync(bool declared) => DownloadDirectoryChanged.InvokeAsync(
        declared ? DefaultDownloadDirectory : null);

    /// <summary>
    /// A blank or whitespace-only path is set back to the default folder, never to null. This way,
    /// clearing the text box does not untick "Save downloads". For example, "  " becomes
    /// "${run.agent-workspace}/downloads", and " /tmp/dl " becomes "/tmp/dl".
    /// </summary>
    private static string Normalize(string path)
    {
        var trimmed = (path ?? "").Trim();

        return trimmed.Length > 0 ? trimmed : DefaultDownloadDirectory;
    }

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match each site with the previous
    /// render. Keep every number unique within this method and keep it stable across renders. The
    /// item loops below reuse 20 and 76 for every item, because these are per call site, not per
    /// item.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Browser engine.
        builder.OpenComponent<BbField>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(2);
            field.AddComponentParameter(3, "For", "browser-engine");
            field.AddAttribute(4, "ChildContent", (RenderFragment)(label => label.AddContent(5, "Browser")));
            field.CloseComponent();
            field.AddMarkupContent(6, "\n    ");
            field.OpenComponent<BbSelect<string>>(7);
            field.AddComponentParameter(8, "Value", Browser);
            field.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, BrowserChanged));
            field.AddComponentParameter(10, "DisplayTextSelector", (Func<string, string>)BrowserLabel);
            field.AddAttribute(11, "ChildContent", (RenderFragment)(select =>
            {
                select.OpenComponent<BbSelectTrigger<string>>(12);
                select.AddComponentParameter(13, "id", "browser-engine");
                select.AddComponentParameter(14, "Class", "w-full");
                select.AddAttribute(15, "ChildContent", (RenderFragment)(trigger =>
                {
                    trigger.OpenComponent<BbSelectValue>(16);
                    trigger.CloseComponent();
                }));
                select.CloseComponent();
                select.AddMarkupContent(17, "\n        ");
                select.OpenComponent<BbSelectContent<string>>(18);
                select.AddAttribute(19, "ChildContent", (RenderFragment)(items =>
                {
                    foreach (var (value, label) in Browsers)
                    {
                        items.OpenComponent<BbSelectItem<string>>(20);
                        items.AddComponentParameter(21, "Value", value);
                        items.AddComponentParameter(22, "Text", label);
                        items.CloseComponent();
                    }
                }));
                select.CloseComponent();
            }));
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(23, "\n\n");

        // Headless.
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "flex items-center gap-2 self-end h-9");
        builder.OpenComponent<BbCheckbox>(26);
        builder.AddComponentParameter(27, "Id", "browser-headless");
        builder.AddComponentParameter(28, "Checked", Headless);
        builder.AddComponentParameter(29, "CheckedChanged", EventCallback.Factory.Create<bool>(this, HeadlessChanged));
        builder.CloseComponent();
        builder.AddMarkupContent(30, "\n    ");
        builder.OpenComponent<BbLabel>(31);
        builder.AddComponentParameter(32, "For", "browser-headless");
        builder.AddComponentParameter(33, "Class", "font-normal");
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(label => label.AddContent(35, "Headless")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n\n");

        // Start URL.
        builder.OpenComponent<BbField>(37);
        builder.AddComponentParameter(38, "Class", "col-span-2");
        builder.AddAttribute(39, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(40);
            field.AddComponentParameter(41, "For", "browser-start-url");
            field.AddAttribute(42, "ChildContent", (RenderFragment)(label => label.AddContent(43, "Start URL (optional)")));
            field.CloseComponent();
            field.AddMarkupContent(44, "\n    ");
            field.OpenComponent<CodeInput>(45);
            field.AddComponentParameter(46, "Id", "browser-start-url");
            field.AddComponentParameter(47, "Placeholder", "https://staging.example.com");
            field.AddComponentParameter(48, "UpdateTiming", UpdateTiming.Immediate);
            field.AddComponentParameter(49, "Value", StartUrl);
            // A null from the input is sent on as "", so StartUrl never becomes null through this
            // form.
            field.AddComponentParameter(50, "ValueChanged", EventCallback.Factory.Create<string>(this,
                (string v) => StartUrlChanged.InvokeAsync(v ?? "")));
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(51, "\n\n");

        // Window size.
        builder.OpenComponent<BbField>(52);
        builder.AddComponentParameter(53, "Class", "col-span-2");
        builder.AddAttribute(54, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(55);
            field.AddComponentParameter(56, "For", "browser-window-size");
            field.AddAttribute(57, "ChildContent", (RenderFragment)(label => label.AddContent(58, "Window size")));
            field.CloseComponent();

            // The size controls are shown only for engines that WebClientSpec accepts a size for.
            // For the other engines WindowSize is left as it is, not cleared, so switching back
            // restores the size.
            if (WebClientSpec.TakesWindowSize(Browser))
            {
                field.OpenElement(59, "div");
                field.AddAttribute(60, "class", "grid grid-cols-2 gap-3");
                field.OpenElement(61, "div");
                field.AddAttribute(62, "class", "col-span-2");
                field.OpenComponent<BbSelect<string>>(63);
                // The select shows the derived PresetId, not a stored choice. Typing 1440 and 900
                // into the number fields therefore moves the select to "Laptop 15″" by itself.
                field.AddComponentParameter(64, "Value", PresetId);
                field.AddComponentParameter(65, "ValueChanged", EventCallback.Factory.Create<string>(this, PickPresetAsync));
                field.AddComponentParameter(66, "DisplayTextSelector", (Func<string, string>)PresetLabel);
                field.AddAttribute(67, "ChildContent", (RenderFragment)(select =>
                {
                    select.OpenComponent<BbSelectTrigger<string>>(68);
                    select.AddComponentParameter(69, "id", "browser-window-size");
                    select.AddComponentParameter(70, "Class", "w-full");
                    select.AddAttribute(71, "ChildContent", (RenderFragment)(trigger =>
                    {
                        trigger.OpenComponent<BbSelectValue>(72);
                        trigger.CloseComponent();
                    }));
                    select.CloseComponent();
                    select.AddMarkupContent(73, "\n                    ");
                    select.OpenComponent<BbSelectContent<string>>(74);
                    select.AddAttribute(75, "ChildContent", (RenderFragment)(items =>
                    {
                        foreach (var choice in Choices)
                        {
                            items.OpenComponent<BbSelectItem<string>>(76);
                            items.AddComponentParameter(77, "Value", choice);
                            items.AddComponentParameter(78, "Text", PresetLabel(choice));
                            items.CloseComponent();
                        }
                    }));
                    select.CloseComponent();
                }));
                field.CloseComponent();
                field.CloseElement();
                field.AddMarkupContent(79, "\n            ");

                field.OpenComponent<CodeInput>(80);
                field.AddComponentParameter(81, "Id", "browser-window-width");
                field.AddComponentParameter(82, "Type", InputType.Number);
                field.AddComponentParameter(83, "min", "1");
                field.AddComponentParameter(84, "AriaLabel", "Window width");
                field.AddComponentParameter(85, "Placeholder", "Width (px)");
                // With no size set, the field is formatted from null, so it shows the placeholder
                // instead of the size the browser would pick.
                field.AddComponentParameter(86, "Value", NumberField.Format(WindowSize?.Width));
                // The first edit with no size set starts from WebClientSpec.DefaultWindowSize.
                // Typing a width of 1000 keeps the default height, and 'with' changes only the
                // width.
                field.AddComponentParameter(87, "ValueChanged", EventCallback.Factory.Create<string>(this,
                    (string v) => SetWindowSizeAsync(v, w => (WindowSize ?? WebClientSpec.DefaultWindowSize) with { Width = w })));
                field.CloseComponent();
                field.AddMarkupContent(88, "\n            ");

                field.OpenComponent<CodeInput>(89);
                field.AddComponentParameter(90, "Id", "browser-window-height");
                field.AddComponentParameter(91, "Type", InputType.Number);
                field.AddComponentParameter(92, "min", "1");
                field.AddComponentParameter(93, "AriaLabel", "Window height");
                field.AddComponentParameter(94, "Placeholder", "Height (px)");
                field.AddComponentParameter(95, "Value", NumberField.Format(WindowSize?.Height));
                // Same as for width: only the height changes, starting from the current size or
                // the spec default.
                field.AddComponentParameter(96, "ValueChanged", EventCallback.Factory.Create<string>(this,
                    (string v) => SetWindowSizeAsync(v, h => (WindowSize ?? WebClientSpec.DefaultWindowSize) with { Height = h })));
                field.CloseComponent();
                field.CloseElement();
                field.AddMarkupContent(97, "\n        ");
                field.AddMarkupContent(98, "<p class=\"text-xs text-muted-foreground\">\n            The browser window opens at this size and the page fills it; you can still resize it.\n            A visible window is at least 500 px wide, a headless one takes any size.\n        </p>\n        ");
                field.AddMarkupContent(99, "<p class=\"text-xs text-muted-foreground\">\n            A small window is still a desktop browser, so a site may show its desktop version, not\n            the page a phone or tablet gets. To test the mobile site, use an Android emulator, an\n            iOS simulator or a real device.\n        </p>");
            }
            else
            {
                field.OpenElement(100, "p");
                field.AddAttribute(101, "class", "text-xs text-muted-foreground");
                field.AddContent(102, BrowserLabel(Browser));
                field.AddMarkupContent(103, " opens at its own size. Only Chromium can start at a set size.\n        ");
                field.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(104, "\n\n");

        // Downloads.
        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "col-span-2 flex flex-col gap-2");
        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "flex items-center gap-2");
        builder.OpenComponent<BbCheckbox>(109);
        builder.AddComponentParameter(110, "Id", "browser-downloads");
        // Declared is true whenever DownloadDirectory is not null, even when it holds the default
        // path.
        builder.AddComponentParameter(111, "Checked", Declared);
        builder.AddComponentParameter(112, "CheckedChanged", EventCallback.Factory.Create<bool>(this, ToggleAsync));
        builder.CloseComponent();
        builder.AddMarkupContent(113, "\n        ");
        builder.OpenComponent<LucideIcon>(114);
        builder.AddComponentParameter(115, "Name", "download");
        builder.AddComponentParameter(116, "Size", 13);
        builder.AddComponentParameter(117, "Class", "text-muted-foreground");
        builder.CloseComponent();
        builder.AddMarkupContent(118, "\n        ");
        builder.OpenComponent<BbLabel>(119);
        builder.AddComponentParameter(120, "For", "browser-downloads");
        builder.AddAttribute(121, "ChildContent", (RenderFragment)(label => label.AddContent(122, "Save downloads with the run")));
        builder.CloseComponent();
        builder.CloseElement();

        // The folder field exists only while downloads are declared. Its Value falls back to the
        // default so the field is never empty.
        if (Declared)
        {
            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "flex items-center pl-6");
            builder.OpenComponent<PathField>(125);
            builder.AddComponentParameter(126, "Placeholder", DefaultDownloadDirectory);
            builder.AddComponentParameter(127, "AriaLabel", "Download folder");
            builder.AddComponentParameter(128, "Class", "flex-1 min-w-0");
            builder.AddComponentParameter(129, "Kind", PathKind.Folder);
            builder.AddComponentParameter(130, "Browse", FolderBrowse);
            builder.AddComponentParameter(131, "Value", DownloadPath);
            // Each edit is normalised before it is sent, so a cleared path comes back as the
            // default.
            builder.AddComponentParameter(132, "ValueChanged", EventCallback.Factory.Create<string>(this,
                (string v) => DownloadDirectoryChanged.InvokeAsync(Normalize(v))));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(133, "\n        ");
            builder.OpenElement(134, "p");
            builder.AddAttribute(135, "class", "pl-6 text-xs text-muted-foreground");
            builder.OpenElement(136, "span");
            builder.AddAttribute(137, "class", "font-mono");
            builder.AddContent(138, "${run.agent-workspace}");
            builder.CloseElement();
            builder.AddMarkupContent(139, " is the run's own folder, so two runs never share downloads.\n        ");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(140, "<p class=\"pl-6 text-xs text-muted-foreground\">\n            The browser keeps downloads in its temporary folder, which it removes when it closes.\n        </p>");
        }

        builder.CloseElement();
    }
}
