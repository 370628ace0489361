using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Services;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// The settings shared by every Claude-on-Vertex form — the key file, the project and the location —
/// once, so the two copies (the add and the edit dialogs) cannot drift apart.
/// </summary>
public class VertexProviderFields : ComponentBase
{
    /// <summary>
    /// A key file's size, checked before we let the browser buffer all of it. A service account key
    /// is under 5 KB; a renamed video cannot become one.
    /// </summary>
    const long MaxKeyFileBytes = 64L * 1024;

    /// <summary>The two multi-region values, then the regions.</summary>
    internal static readonly (string Value, string Label)[] Locations =
    [
        ("eu", "eu — European Union (multi-region)"),
        ("us", "us — United States (multi-region)"),
        ("global", "global — wherever Google has capacity"),
        ("europe-west4", "europe-west4 — Netherlands"),
        ("europe-west1", "europe-west1 — Belgium"),
        ("us-central1", "us-central1 — Iowa"),
    ];

    /// <summary>The select shows the friendly label. <c>internal</c> for the test's sake.</summary>
    internal static string LocationLabel(string? value)
        => Locations.FirstOrDefault(l => l.Value == value).Label ?? value ?? "";

    [Parameter] public string ProjectId { get; set; } = "";
    [Parameter] public EventCallback<string> ProjectIdChanged { get; set; }
    [Parameter] public string Location { get; set; } = "";
    [Parameter] public EventCallback<string> LocationChanged { get; set; }

    /// <summary>The key just chosen in this session. A new file replaces a saved one.</summary>
    [Parameter] public VertexKeyFile? ChosenKey { get; set; }

    /// <summary>The account of the key already saved (the edit dialog), or <see langword="null"/>.</summary>
    [Parameter] public string? SavedKeyAccount { get; set; }
    [Parameter] public EventCallback<VertexKeyFile> OnKeyChosen { get; set; }
    [Parameter] public EventCallback OnKeyCleared { get; set; }

    string? _keyError;

    /// <summary>
    /// A chosen key takes precedence over a saved one. With a chosen key but no file name, the
    /// label falls back to "key.json". When both are null the label is null, which shows the upload
    /// area instead of the key row.
    /// </summary>
    string? KeyLabel =>
        ChosenKey is { } key ? key.FileName ?? "key.json"
        : SavedKeyAccount is not null ? "Saved key"
        : null;

    /// <summary>
    /// The three states follow the same precedence as KeyLabel: a new key, then a saved key, then
    /// no key.
    /// </summary>
    string KeyStatus => ChosenKey is not null
        ? $"Key for {ChosenKey.Account} — stored encrypted on this device when you save."
        : SavedKeyAccount is not null
            ? $"Key for {SavedKeyAccount} — stored encrypted on this device."
            : "Without a key, this computer's Google login is used (gcloud auth application-default login).";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbField>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(2);
            field.AddAttribute(3, "ChildContent", (RenderFragment)(label =>
            {
                label.AddMarkupContent(4, "\n        Service account key ");
                label.AddMarkupContent(5, "<span class=\"font-normal text-muted-foreground\">(optional)</span>");
            }));
            field.CloseComponent();

            // The key row and the upload area are alternatives, so only one of them is ever
            // rendered.
            if (KeyLabel is { } keyLabel)
            {
                field.OpenElement(6, "div");
                field.AddAttribute(7, "class", "flex items-center gap-2 h-9 px-3 text-sm border border-input rounded-md bg-background");
                field.AddAttribute(8, "data-vertex-key");
                field.OpenComponent<LucideIcon>(9);
                field.AddComponentParameter(10, "Name", "file-key");
                field.AddComponentParameter(11, "Size", 14);
                field.AddComponentParameter(12, "Class", "shrink-0 text-muted-foreground");
                field.CloseComponent();
                field.AddMarkupContent(13, "\n            ");
                field.OpenElement(14, "span");
                field.AddAttribute(15, "class", "truncate font-mono");
                field.AddContent(16, keyLabel);
                field.CloseElement();
                field.AddMarkupContent(17, "\n            ");
                field.OpenComponent<TextLink>(18);
                field.AddComponentParameter(19, "Tone", TextLinkTone.Muted);
                field.AddComponentParameter(20, "Class", "ml-auto shrink-0 text-xs");
                field.AddComponentParameter(21, "data-action", "clear-key");
                field.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAsync));
                field.AddAttribute(23, "ChildContent", (RenderFragment)(link =>
                {
                    link.AddMarkupContent(24, "\n                Clear\n            ");
                }));
                field.CloseComponent();
                field.CloseElement();
            }
            else
            {
                field.OpenComponent<UploadArea>(25);
                field.AddComponentParameter(26, "Accept", ".json,application/json");
                field.AddComponentParameter(27, "AcceptLabel", "One JSON key file");
                field.AddComponentParameter(28, "OnFilesAdded",
                    EventCallback.Factory.Create<IReadOnlyList<IBrowserFile>>(this, OnKeyFilesAddedAsync));
                field.CloseComponent();
            }

            if (_keyError is { } error)
            {
                field.OpenComponent<BbAlert>(29);
                field.AddComponentParameter(30, "Variant", AlertVariant.Destructive);
                field.AddAttribute(31, "ChildContent", (RenderFragment)(alert =>
                {
                    alert.OpenComponent<BbAlertDescription>(32);
                    alert.AddAttribute(33, "ChildContent", (RenderFragment)(description =>
                    {
                        description.OpenElement(34, "span");
                        description.AddAttribute(35, "data-vertex-key-error");
                        description.AddContent(36, error);
                        description.CloseElement();
                    }));
                    alert.CloseComponent();
                }));
                field.CloseComponent();
            }

            field.OpenComponent<BbFieldDescription>(37);
            field.AddAttribute(38, "ChildContent", (RenderFragment)(description =>
            {
                description.OpenElement(39, "span");
                description.AddAttribute(40, "data-vertex-key-status");
                description.AddContent(41, KeyStatus);
                description.CloseElement();
            }));
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(42, "\n\n");

        builder.OpenComponent<BbField>(43);
        builder.AddAttribute(44, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(45);
            field.AddComponentParameter(46, "For", "vertex-project");
            field.AddAttribute(47, "ChildContent", (RenderFragment)(label =>
            {
                label.AddMarkupContent(48, "\n        Google Cloud project ID ");
                label.AddMarkupContent(49, "<span class=\"font-normal text-muted-foreground\">(required)</span>");
            }));
            field.CloseComponent();
            field.AddMarkupContent(50, "\n    ");
            field.OpenComponent<CodeInput>(51);
            field.AddComponentParameter(52, "Id", "vertex-project");
            field.AddComponentParameter(53, "data-field", "vertex-project");
            field.AddComponentParameter(54, "AriaLabel", "Google Cloud project ID");
            field.AddComponentParameter(55, "Placeholder", "my-project-id");
            // Immediate timing reports every keystroke to the parent, rather than waiting for the
            // input to lose focus.
            field.AddComponentParameter(56, "UpdateTiming", UpdateTiming.Immediate);
            field.AddComponentParameter(57, "Value", ProjectId);
            field.AddComponentParameter(58, "ValueChanged", EventCallback.Factory.Create<string>(this, OnProjectInputAsync));
            field.CloseComponent();
            field.AddMarkupContent(59, "\n    ");
            field.OpenComponent<BbFieldDescription>(60);
            field.AddAttribute(61, "ChildContent", (RenderFragment)(description =>
            {
                description.AddContent(62, "Filled in from the key file. Change it if the model is enabled in another project.");
            }));
            field.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(63, "\n\n");

        builder.OpenComponent<BbField>(64);
        builder.AddAttribute(65, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(66);
            field.AddComponentParameter(67, "For", "vertex-location");
            field.AddAttribute(68, "ChildContent", (RenderFragment)(label =>
            {
                label.AddMarkupContent(69, "\n        Location ");
                label.AddMarkupContent(70, "<span class=\"font-normal text-muted-foreground\">(required)</span>");
            }));
            field.CloseComponent();
            field.AddMarkupContent(71, "\n    ");
            field.OpenComponent<BbSelect<string>>(72);
            // An empty Location is passed to the select as null, so its placeholder shows instead
            // of an empty selection.
            field.AddComponentParameter(73, "Value", string.IsNullOrEmpty(Location) ? null : Location);
            field.AddComponentParameter(74, "ValueChanged", EventCallback.Factory.Create<string>(this, OnLocationChangedAsync));
            field.AddComponentParameter(75, "data-field", "vertex-location");
            field.AddComponentParameter(76, "Placeholder", "Choose where requests are processed…");
            // The closed select shows the friendly label. A value not in Locations is shown as its
            // raw value, and a null value is shown as "".
            field.AddComponentParameter(77, "DisplayTextSelector", (Func<string, string>)LocationLabel);
            field.AddAttribute(78, "ChildContent", (RenderFragment)(select =>
            {
                select.OpenComponent<BbSelectTrigger<string>>(79);
                select.AddComponentParameter(80, "Id", "vertex-location");
                select.AddComponentParameter(81, "aria-label", "Location");
                select.AddAttribute(82, "ChildContent", (RenderFragment)(trigger =>
                {
                    trigger.OpenComponent<BbSelectValue>(83);
                    trigger.AddComponentParameter(84, "Placeholder", "Choose where requests are processed…");
                    trigger.CloseComponent();
                }));
                select.CloseComponent();
                select.AddMarkupContent(85, "\n        ");
                select.OpenComponent<BbSelectContent<string>>(86);
                select.AddAttribute(87, "ChildContent", (RenderFragment)(content =>
                {
                    // All items share sequence numbers 88–90. The list is fixed, so the diff
                    // always matches them by position.
                    foreach (var (value, text) in Locations)
                    {
                        content.OpenComponent<BbSelectItem<string>>(88);
                        content.AddComponentParameter(89, "Value", value);
                        content.AddComponentParameter(90, "Text", text);
                        content.CloseComponent();
                    }
                }));
                select.CloseComponent();
            }));
            field.CloseComponent();
            field.AddMarkupContent(91, "\n    ");
            field.OpenComponent<BbFieldDescription>(92);
            field.AddAttribute(93, "ChildContent", (RenderFragment)(description =>
            {
                description.AddMarkupContent(94, "\n        Where Vertex AI serves the model and processes your requests; the model must be enabled there.\n        Newer Claude models run on eu, us or global; Gemini on global or a single region.\n        ");
                description.OpenComponent<TextLink>(95);
                description.AddComponentParameter(96, "Href", "https://docs.cloud.google.com/gemini-enterprise-agent-platform/models/partner-models/claude");
                description.AddComponentParameter(97, "External", true);
                description.AddComponentParameter(98, "Tone", TextLinkTone.Muted);
                description.AddAttribute(99, "ChildContent", (RenderFragment)(link =>
                {
                    link.AddContent(100, "Set up Claude on Vertex AI");
                }));
                description.CloseComponent();
                description.AddMarkupContent(101, ".\n    ");
            }));
            field.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The error is cleared locally. Removing the key itself is left to the parent through
    /// OnKeyCleared.
    /// </summary>
    Task ClearAsync()
    {
        _keyError = null;
        return OnKeyCleared.InvokeAsync();
    }

    /// <summary>
    /// Reads a key picked or dropped in the browser and hands the parsed form up.
    /// </summary>
    Task OnKeyFilesAddedAsync(IReadOnlyList<IBrowserFile> files) =>
        files.Count > 0 ? ReadKeyFileAsync(files[0]) : Task.CompletedTask;

    async Task ReadKeyFileAsync(IBrowserFile file)
    {
        // Clearing the previous error first means a successful pick removes any stale alert left
        // by an earlier bad file.
        _keyError = null;
        string text;
        try
        {
            // The file is read with a byte cap. A file over MaxKeyFileBytes (65,536 bytes)
            // surfaces as an IOException, caught below, rather than being fully buffered.
            text = await BrowserFiles.ReadAllTextAsync(file, MaxKeyFileBytes);
        }
        catch (IOException)
        {
            // Only the IOException from the size cap is turned into this message. Other exceptions
            // from the read are not caught here.
            _keyError = "That file is too large to be a service account key — choose the JSON key file.";
            return;
        }
        // A file that is JSON but not a usable key gets the message from VertexKeyFile.TryRead.
        // The callback is skipped, so the previously chosen key stays in place.
        if (!VertexKeyFile.TryRead(text, out var key, out var error))
        {
            _keyError = error;
            return;
        }

        // The file name comes from the browser file, not from the parsed key, so KeyLabel can show
        // what the user picked.
        await OnKeyChosen.InvokeAsync(key with { FileName = file.Name });
    }

    /// <summary>
    /// A null from an input is passed up as "", so the parent's string never becomes null.
    /// </summary>
    Task OnProjectInputAsync(string? value) => ProjectIdChanged.InvokeAsync(value ?? "");
    Task OnLocationChangedAsync(string? value) => LocationChanged.InvokeAsync(value ?? "");
}
