using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using BlazorBlueprintFile = BlazorBlueprint.Components.FileValidationError;

namespace BridaVan.DesignSystem.Components;

/// <summary>
/// A drag-and-drop file upload area built on <see cref="BbFileUpload"/>.
/// You give it what it accepts (<see cref="Accept"/>) and what it does with
/// what the user chooses (<see cref="OnFilesAdded"/>); the area owns the
/// dropzone, the hint line and the list of refused files.
/// <para>
/// The upload's own file list is never kept: every pick is handed on as
/// plain <see cref="IBrowserFile"/> instances, so no library item type leaks
/// into consumers.
/// </para>
/// Usage:
/// <code>
/// &lt;UploadArea Accept="image/*" MaxFileCount="8" OnFilesAdded="Offer" /&gt;
/// </code>
/// </summary>
public class UploadArea : ComponentBase
{
    /// <summary>
    /// The empty selection — passed to the upload on every render so the
    /// next pick is read fresh, even a refused file of the same name.
    /// </summary>
    private readonly IReadOnlyList<FileUploadItem> _none = [];

    /// <summary>Refusals of the current pick, listed under the zone. Cleared per pick.</summary>
    private readonly List<string> _refused = [];

    /// <summary>
    /// The acceptance override for the formats shown in the hint line.
    /// Null falls back to <see cref="UploadRules.Formats"/> over <see cref="Accept"/>.
    /// </summary>
    [Parameter]
    public string? AcceptLabel { get; set; }

    /// <summary>
    /// The largest size in bytes accepted — shown in the hint line and
    /// enforced by the underlying upload. The default, 0, means no size cap.
    /// </summary>
    [Parameter]
    public long MaxFileSize { get; set; }

    /// <summary>The hint text rendered under the zone line. Null or empty shows none.</summary>
    [Parameter]
    public string? Hint { get; set; }

    /// <summary>Whether the zone rejects drops and picks. Defaults to false.</summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// Called with the files the user has actually taken: accepted files
    /// up to MaxFileCount. Refused files are listed by the area itself and
    /// are not passed here. One call per pick, never empty.
    /// </summary>
    [Parameter, EditorRequired]
    public EventCallback<IReadOnlyList<IBrowserFile>> OnFilesAdded { get; set; }

    /// <summary>Extra classes the root div renders after its own.</summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>
    /// The accepted MIME types or extensions, comma-separated, as a file
    /// input reads them. Example: "image/*", ".pdf,image/*".
    /// </summary>
    [Parameter, EditorRequired]
    public string Accept { get; set; } = "";

    /// <summary>
    /// The maximum number of files taken at once. Defaults to 1; any other
    /// value lets the dialog select several, and 0 or less takes them all.
    /// </summary>
    [Parameter]
    public int MaxFileCount { get; set; } = 1;

    /// <inheritdoc cref="ComponentBase.BuildRenderTree"/>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", $"bridavan-upload-area {Class}");

        __builder.OpenComponent<BbFileUpload>(2);
        // Passing the same empty list on every render keeps the upload holding no selection, so
        // picking a file of the same name again raises a fresh change.
        __builder.AddComponentParameter(3, "Files", _none);
        __builder.AddComponentParameter(4, "FilesChanged", EventCallback.Factory.Create<IReadOnlyList<FileUploadItem>>(this, TakeAsync));
        __builder.AddComponentParameter(5, "Accept", Accept);
        // Only a count of exactly 1 keeps the dialog single-select; 0 or less means unlimited and
        // so also turns Multiple on.
        __builder.AddComponentParameter(6, "Multiple", MaxFileCount != 1);
        // The upload's own count cap is lifted so every pick reaches TakeAsync, which applies
        // MaxFileCount itself and lists the overflow by name.
        __builder.AddComponentParameter(7, "MaxFileCount", int.MaxValue);
        // Zero or less means no cap here, so long.MaxValue stands in for it; passing 0 through
        // would make the upload's size check refuse every non-empty file.
        __builder.AddComponentParameter(8, "MaxFileSize", MaxFileSize > 0 ? MaxFileSize : long.MaxValue);
        __builder.AddComponentParameter(9, "Disabled", Disabled);
        __builder.AddComponentParameter(10, "ShowPreview", false);
        // Type, size and count refusals arrive here one file at a time and are appended to
        // _refused, next to any overflow TakeAsync adds.
        __builder.AddComponentParameter(11, "OnValidationError", EventCallback.Factory.Create<BlazorBlueprintFile>(this, Refuse));
        __builder.AddAttribute(12, "DropzoneContent", (RenderFragment)(zone =>
        {
            zone.OpenElement(13, "div");
            zone.AddAttribute(14, "class", "bridavan-upload-area__zone");

            zone.OpenComponent<LucideIcon>(15);
            zone.AddComponentParameter(16, "Name", "upload");
            zone.AddComponentParameter(17, "Size", 20);
            zone.CloseComponent();

            zone.AddMarkupContent(18, "<span class=\"bridavan-upload-area__prompt\">Drop files here or <span class=\"bridavan-upload-area__browse\">browse</span></span>");

            zone.OpenElement(19, "span");
            zone.AddAttribute(20, "class", "bridavan-upload-area__hint");
            zone.AddContent(21, UploadRules.HintFor(FormatsLabel, MaxFileCount, MaxFileSize));
            zone.CloseElement();

            if (!string.IsNullOrEmpty(Hint))
            {
                zone.OpenElement(22, "span");
                zone.AddAttribute(23, "class", "bridavan-upload-area__hint");
                zone.AddContent(24, Hint);
                zone.CloseElement();
            }

            zone.CloseElement();
        }));
        __builder.CloseComponent();

        // The list renders only while refusals exist; role alert makes screen readers announce it
        // as soon as it appears.
        if (_refused.Count > 0)
        {
            __builder.OpenElement(25, "ul");
            __builder.AddAttribute(26, "class", "bridavan-upload-area__refused");
            __builder.AddAttribute(27, "role", "alert");
            foreach (var line in _refused)
            {
                __builder.OpenElement(28, "li");
                __builder.AddContent(29, line);
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    /// <summary>The formats written in the hint line — <see cref="UploadRules.Formats"/> over the accept list unless overridden.</summary>
    private string FormatsLabel => AcceptLabel ?? UploadRules.Formats(Accept);

    /// <summary>The selection handler: takes the picked items up to MaxFileCount, refuses the rest, and hands the taken files on.</summary>
    private async Task TakeAsync(IReadOnlyList<FileUploadItem> items)
    {
        // Clearing first drops the previous pick's refusals, including when this pick is empty.
        _refused.Clear();
        // An empty selection never reaches OnFilesAdded, which keeps its never-empty promise.
        if (items.Count == 0)
        {
            return;
        }
        // Example: MaxFileCount 3 with 5 items hands on the first 3 and refuses the last 2; with 0
        // or less, int.MaxValue takes them all.
        var limit = MaxFileCount > 0 ? MaxFileCount : int.MaxValue;
        _refused.AddRange(items.Skip(limit).Select(i => UploadRules.TooMany(i.Name, limit)));
        // Only the IBrowserFile of each item is passed on, so consumers never see FileUploadItem.
        await OnFilesAdded.InvokeAsync([.. items.Take(limit).Select(i => i.File)]);
    }

    /// <summary>Adds a validation refusal to the area's list.</summary>
    private void Refuse(BlazorBlueprintFile error) => _refused.Add(error.ErrorType switch
    {
        FileValidationErrorType.InvalidSize => UploadRules.TooLarge(error.FileName, MaxFileSize),
        FileValidationErrorType.MaxFilesExceeded => UploadRules.TooMany(error.FileName, MaxFileCount),
        _ => UploadRules.NotAcceptedFor(error.FileName, FormatsLabel),
    });
}
