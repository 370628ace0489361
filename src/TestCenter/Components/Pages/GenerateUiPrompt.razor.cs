using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Projects.Forge;
using BridaVan.Shared;
using BridaVan.TestCenter.Components.Forge;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BridaVan.TestCenter.Services.Forge;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Linq.Expressions;

namespace BridaVan.TestCenter.Components.Pages;

/// <summary>
/// Composes (or extends) the assistant's ui.md from screenshots and/or a narrated UI video the admin attaches plus
/// a description. Each round is verified first; once the verdict is sufficient the admin can draft another UI
/// section or accept, which writes all drafted sections to the file.
/// </summary>
[Route("/tests/generate-ui")]
public class GenerateUiPrompt : ComponentBase
{
    /// <summary>Screenshots attachable to one run.</summary>
    private const int MaxScreenshots = 30;

    /// <summary>
    /// The description length shown as the minimum; an attached video makes a shorter description acceptable.
    /// </summary>
    private const int MinDescription = 160;

    private const string DescriptionPlaceholder = """
        - What is this screen / app?
        - What are the key elements and actions?
        - Any states, modes, or gotchas the agent should know?
        """;

    private const string Intro = "Describe the app, ideally with screenshots or a narrated video. PromptForge drafts a ui.md section that teaches the agent your UI.";

    [Inject]
    private ToastService Toast
    {
        get;
        set;
    } = default!;

    [Inject]
    private NavigationManager Nav
    {
        get;
        set;
    } = default!;

    [Inject]
    private IUiPromptGenerator Generator
    {
        get;
        set;
    } = default!;

    [Inject]
    private ProjectManager Project
    {
        get;
        set;
    } = default!;

    [Parameter]
    [SupplyParameterFromQuery(Name = "file")]
    public string? TargetFile
    {
        get;
        set;
    }

    private readonly List<ForgeAttachment> _attachments = [];
    private readonly List<string> _sections = [];
    /// <summary>
    /// The description starts as an empty string, never null, so Trim and length checks need no
    /// null test.
    /// </summary>
    private string _description = "";
    private UnsavedChangesGuard? _leaveGuard;
    private ForgeCost _totalCost = ForgeCost.None;
    private readonly ForgeActivity<Step> _activity = new();
    private readonly ForgeThread _thread = new();
    private bool _videoBusy;
    private string? _error;

    /// <summary>
    /// Attachments, drafted sections and a started thread all count as work the leave guard should
    /// protect.
    /// </summary>
    private bool HasProducedState => _sections.Count > 0 || _thread.HasStarted || _attachments.Count > 0;

    private bool HasTypedInput => !string.IsNullOrWhiteSpace(_description) || !string.IsNullOrWhiteSpace(_thread.Answer);

    private bool HasUnsavedProgress => HasProducedState || HasTypedInput;

    /// <summary>
    /// Whether the inputs are ready is decided by UiPromptInputs. The counter in RenderDescription
    /// only mirrors the rule for display.
    /// </summary>
    private bool InputsValid => UiPromptInputs.IsReady(_description, AttachedVideo is not null);

    private VideoAttachment? AttachedVideo => _attachments.OfType<VideoAttachment>().FirstOrDefault();

    private void SetVideoBusy(bool busy) => _videoBusy = busy;

    private void AddVideo(VideoAttachment video)
    {
        // Only one video is kept per run, so attaching a new video replaces the earlier one
        // instead of adding a second.
        _attachments.RemoveAll(a => a is VideoAttachment);
        _attachments.Add(video);
    }

    /// <summary>
    /// Inputs stay locked once any round exists, because the verdict was given for exactly these
    /// inputs. ResetInputs clears the thread, which unlocks them for the next section.
    /// </summary>
    private bool InputsLocked => _activity.Busy || _videoBusy || _thread.Rounds.Count > 0;

    private UiPromptRequest Request() => new(_attachments, _description, _thread.WithOpenRound());

    private void Leave() => Nav.NavigateTo("/tests");

    /// <summary>
    /// Only a verdict that is present and marked sufficient switches the primary button to
    /// accepting.
    /// </summary>
    private bool Ready => _thread.Verdict?.Sufficient == true;

    private string PrimaryLabel =>
        Ready ? "Accept & Update ui.md"
        : _thread.HasStarted ? "Verify again"
        : "Verify";

    private string PrimaryBusyText => Ready ? "Writing ui.md…" : "Checking…";

    /// <summary>
    /// Accepting needs only the activity to be idle. Verifying also waits for any video processing
    /// to finish and for the inputs to be valid.
    /// </summary>
    private bool CanPrimary => Ready ? !_activity.Busy : !_activity.Busy && !_videoBusy && InputsValid;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "PromptForge")));
        builder.CloseComponent();

        // Without an open project, only the page title is rendered. The guard and the editor are
        // skipped.
        if (Project.Current is null) return;

        builder.OpenComponent<UnsavedChangesGuard>(3);
        builder.AddComponentParameter(4, "When", HasUnsavedProgress);
        builder.AddComponentParameter(5, "Title", "Leave PromptForge?");
        builder.AddComponentParameter(6, "Message", "Your screenshots, description and any drafted UI sections aren't written to ui.md yet. If you leave now, all of it will be lost.");
        builder.AddComponentReferenceCapture(7, guard => _leaveGuard = (UnsavedChangesGuard)guard);
        builder.CloseComponent();

        builder.OpenComponent<FullPageEditor>(9);
        builder.AddComponentParameter(10, "Parent", "Tests");
        builder.AddComponentParameter(11, "Title", "PromptForge");
        builder.AddComponentParameter(12, "Description", Intro);
        builder.AddComponentParameter(13, "OnCancel", EventCallback.Factory.Create(this, Leave));
        builder.AddComponentParameter(14, "OnSave", (Func<Task<IReadOnlyList<EditorError>>>)PrimaryAsync);
        builder.AddComponentParameter(15, "SaveText", PrimaryLabel);
        builder.AddComponentParameter(16, "SavingText", PrimaryBusyText);
        builder.AddComponentParameter(17, "CanSave", CanPrimary);
        builder.AddComponentParameter(18, "CancelText", "Close");
        builder.AddAttribute(19, "FooterNote", (RenderFragment)RenderFooter);
        builder.AddAttribute(20, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
    }

    private void RenderFooter(RenderTreeBuilder builder)
    {
        if (!Ready) return;

        builder.OpenComponent<BusyButton>(0);
        builder.AddComponentParameter(1, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create(this, VerifyAsync));
        builder.AddComponentParameter(3, "BusyText", "Checking…");
        // "Verify again" uses the same conditions as the primary button in its verify mode.
        builder.AddComponentParameter(4, "Disabled", _activity.Busy || _videoBusy || !InputsValid);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(content => content.AddContent(6, "Verify again")));
        builder.CloseComponent();

        builder.AddMarkupContent(7, " ");

        builder.OpenComponent<BusyButton>(8);
        builder.AddComponentParameter(9, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create(this, AddAnotherAsync));
        builder.AddComponentParameter(11, "BusyText", "Writing the section…");
        // "Add another" needs only an idle activity, because the sufficient verdict already covers
        // the current inputs.
        builder.AddComponentParameter(12, "Disabled", _activity.Busy);
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LucideIcon>(14);
            content.AddComponentParameter(15, "Name", "plus");
            content.AddComponentParameter(16, "Size", 14);
            content.CloseComponent();
            content.AddContent(17, " Add another UI section");
        }));
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "space-y-6");

        if (_sections.Count > 0)
        {
            builder.OpenComponent<BbAlert>(2);
            builder.AddComponentParameter(3, "Variant", AlertVariant.Success);
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<BbAlertDescription>(5);
                alert.AddAttribute(6, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(7, _sections.Count);
                    text.AddContent(8, " UI ");
                    text.AddContent(9, _sections.Count == 1 ? "section" : "sections");
                    text.AddContent(10, " ready — add another below, or accept to create the file.");
                }));
                alert.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<Section>(11);
        builder.AddComponentParameter(12, "Title", "Screenshots (optional)");
        builder.AddComponentParameter(13, "Description", "They improve the result.");
        builder.AddAttribute(14, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenElement(15, "span");
            actions.AddAttribute(16, "class", "text-xs text-muted-foreground tabular-nums");
            // This count includes an attached video, not just screenshots.
            actions.AddContent(17, _attachments.Count);
            actions.AddContent(18, " / ");
            actions.AddContent(19, MaxScreenshots);
            actions.CloseElement();
        }));
        builder.AddAttribute(20, "ChildContent", (RenderFragment)RenderAttachments);
        builder.CloseComponent();

        builder.OpenComponent<BbField>(21);
        builder.AddAttribute(22, "ChildContent", (RenderFragment)RenderDescription);
        builder.CloseComponent();

        // The error is copied into a local variable so the nested fragment renders the value from
        // this render pass.
        string? error = _error;
        if (error is not null)
        {
            builder.OpenComponent<BbAlert>(23);
            builder.AddComponentParameter(24, "Variant", AlertVariant.Destructive);
            builder.AddAttribute(25, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<BbAlertDescription>(26);
                alert.AddAttribute(27, "ChildContent", (RenderFragment)(text => text.AddContent(28, error)));
                alert.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<ForgeRoundHistory>(29);
        builder.AddComponentParameter(30, "Rounds", _thread.Rounds);
        builder.AddComponentParameter(31, "ForgeName", "PromptForge");
        builder.CloseComponent();

        ForgeVerdict? verdict = _thread.Verdict;
        if (verdict is not null)
        {
            builder.OpenComponent<ForgeVerdictPanel>(32);
            builder.AddComponentParameter(33, "Verdict", verdict);
            builder.AddComponentParameter(34, "ReadyTitle", "Ready to create the section");
            builder.AddComponentParameter(35, "ReadyPlaceholder", "Anything to correct or add before the section is written…");
            builder.AddComponentParameter(36, "Disabled", _activity.Busy);
            builder.AddComponentParameter(37, "Answer", _thread.Answer);
            builder.AddComponentParameter(38, "AnswerChanged",
                EventCallback.Factory.Create<string>(this, (string value) => _thread.Answer = value));
            builder.CloseComponent();
        }

        builder.OpenComponent<CostLine>(39);
        builder.AddComponentParameter(40, "Cost", _totalCost);
        builder.AddComponentParameter(41, "Label", "Cost so far:");
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderAttachments(RenderTreeBuilder builder)
    {
        if (_attachments.Count > 0)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "flex flex-wrap gap-2");

            for (int i = 0; i < _attachments.Count; i++)
            {
                // The index is copied into a local variable so that each remove button's closure
                // keeps its own position rather than the loop variable.
                int index = i;
                ForgeAttachment attachment = _attachments[i];

                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "relative w-24 h-20 rounded-md border");

                if (attachment is ImageAttachment image)
                {
                    UiScreenshot screenshot = image.Image;
                    builder.OpenElement(4, "img");
                    // Screenshots are shown inline as data URIs built from their media type and
                    // base64 content, so no extra request is needed to display them.
                    builder.AddAttribute(5, "src", "data:" + screenshot.MediaType + ";base64," + screenshot.Base64Data);
                    builder.AddAttribute(6, "class", "w-full h-full object-cover rounded-md");
                    builder.AddAttribute(7, "alt", "screenshot " + (index + 1));
                    builder.CloseElement();
                }
                else if (attachment is VideoAttachment video)
                {
                    builder.OpenElement(8, "div");
                    builder.AddAttribute(9, "class", "w-full h-full flex flex-col items-center justify-center gap-1 rounded-md bg-muted/40 p-1 text-muted-foreground");
                    builder.AddAttribute(10, "title", video.Name);
                    builder.OpenComponent<LucideIcon>(11);
                    builder.AddComponentParameter(12, "Name", "film");
                    builder.AddComponentParameter(13, "Size", 16);
                    builder.CloseComponent();
                    builder.OpenElement(14, "span");
                    builder.AddAttribute(15, "class", "text-xs font-mono truncate max-w-full");
                    builder.AddContent(16, video.Name);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "absolute inset-0 flex justify-end items-start p-0.5");
                builder.OpenComponent<BbButton>(19);
                builder.AddComponentParameter(20, "Variant", ButtonVariant.Destructive);
                builder.AddComponentParameter(21, "Size", ButtonSize.IconSmall);
                builder.AddComponentParameter(22, "Class", "h-4 w-4 rounded-full ring-2 ring-background");
                builder.AddComponentParameter(23, "Disabled", InputsLocked);
                builder.AddComponentParameter(24, "AriaLabel", $"Remove screenshot {index + 1}");
                builder.AddComponentParameter(25, "title", "Remove");
                builder.AddComponentParameter(26, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => _attachments.RemoveAt(index)));
                builder.AddAttribute(27, "ChildContent", (RenderFragment)(icon =>
                {
                    icon.OpenComponent<LucideIcon>(28);
                    icon.AddComponentParameter(29, "Name", "x");
                    icon.AddComponentParameter(30, "Size", 10);
                    icon.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // At the limit, the upload area is replaced by a note, so no more files can be picked.
        // AddScreenshotsAsync still enforces the cap for oversized batches.
        if (_attachments.Count < MaxScreenshots)
        {
            builder.OpenComponent<UploadArea>(31);
            builder.AddComponentParameter(32, "Accept", "image/*");
            builder.AddComponentParameter(33, "MaxFileCount", 0);
            builder.AddComponentParameter(34, "Disabled", InputsLocked);
            builder.AddComponentParameter(35, "Hint", $"PNG or JPEG, up to {MaxScreenshots} in all.");
            builder.AddComponentParameter(36, "OnFilesAdded",
                EventCallback.Factory.Create<IReadOnlyList<IBrowserFile>>(this, AddScreenshotsAsync));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(37, "p");
            builder.AddAttribute(38, "class", "text-xs text-muted-foreground");
            builder.AddContent(39, "Maximum of ");
            builder.AddContent(40, MaxScreenshots);
            builder.AddContent(41, " screenshots reached.");
            builder.CloseElement();
        }

        builder.OpenComponent<ForgeVideoInput>(42);
        builder.AddComponentParameter(43, "Video", AttachedVideo);
        builder.AddComponentParameter(44, "Locked", InputsLocked);
        builder.AddComponentParameter(45, "OnAdded", EventCallback.Factory.Create<VideoAttachment>(this, AddVideo));
        builder.AddComponentParameter(46, "OnBusyChanged", EventCallback.Factory.Create<bool>(this, SetVideoBusy));
        builder.CloseComponent();
    }

    private void RenderDescription(RenderTreeBuilder builder)
    {
        // The length is measured after trimming, so whitespace does not count toward the minimum.
        // An attached video waives the minimum: a 40-character description with a video is shown
        // as enough, while 159 characters without one is shown in red.
        int length = _description.Trim().Length;
        bool enough = length >= MinDescription || AttachedVideo is not null;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "flex items-baseline justify-between");
        builder.OpenComponent<BbFieldLabel>(2);
        builder.AddComponentParameter(3, "For", "promptforge-description");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(label => label.AddContent(5, "Description (bullet points)")));
        builder.CloseComponent();
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "text-xs " + (enough ? "text-muted-foreground" : "text-destructive"));
        builder.AddContent(8, length);
        builder.AddContent(9, " / ");
        builder.AddContent(10, MinDescription);
        builder.AddContent(11, " min");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<BbTextarea>(12);
        builder.AddComponentParameter(13, "Id", "promptforge-description");
        builder.AddComponentParameter(14, "UpdateTiming", UpdateTiming.Immediate);
        builder.AddComponentParameter(15, "Placeholder", DescriptionPlaceholder);
        builder.AddComponentParameter(16, "Disabled", InputsLocked);
        builder.AddComponentParameter(17, "Class", "min-h-[8rem]");
        builder.AddComponentParameter(18, "Value", _description);
        builder.AddComponentParameter(19, "ValueChanged",
            EventCallback.Factory.Create<string>(this, (string value) => _description = value));
        builder.AddComponentParameter(20, "ValueExpression", (Expression<Func<string>>)(() => _description));
        builder.CloseComponent();
    }

    private async Task<IReadOnlyList<EditorError>> PrimaryAsync()
    {
        // Errors are reported through _error and toasts rather than through the editor, so the
        // editor always receives an empty list.
        await (Ready ? AcceptAsync() : VerifyAsync());
        return [];
    }

    private async Task AddScreenshotsAsync(IReadOnlyList<IBrowserFile> files)
    {
        _error = null;
        // The remaining slots are counted once and decremented only when an image is actually
        // added. A non-image or a file that fails to read uses no slot. Once the slots run out,
        // the rest of the batch is dropped with a single toast.
        int remaining = UiPromptInputs.RemainingSlots(_attachments.Count);
        foreach (IBrowserFile file in files)
        {
            if (remaining <= 0)
            {
                Toast.Error($"Only {MaxScreenshots} screenshots can be added.", "Limit reached");
                return;
            }

            if (!ForgeUploads.IsImage(file))
            {
                Toast.Error($"{file.Name}: only image files can be added.", "Not an image");
                continue;
            }

            try
            {
                _attachments.Add(new ImageAttachment(
                    file.Name, file.Size, await ForgeUploads.ReadImageAsync(file)));
                remaining--;
            }
            catch (Exception exception) when (Boundary.Tolerates(exception))
            {
                Toast.Error($"{file.Name}: {exception.Message}", "Couldn't read the image");
            }
        }
    }

    private async Task VerifyAsync()
    {
        if (!InputsValid) return;

        // The previous round and its answer are committed before the request is built, so this
        // verification sees the full history. WithOpenRound in Request then adds whatever is still
        // open.
        _thread.CommitOpenRound();
        // The request is built before RunAsync, so it holds the inputs as they were when the check
        // started.
        UiPromptRequest request = Request();
        await RunAsync(Step.Verify, async () =>
        {
            ForgeVerdict verdict = await Generator.VerifyAsync(request);
            _thread.Show(verdict);
            _totalCost = _totalCost.Add(verdict.Cost);
        });
    }

    private async Task AddAnotherAsync()
    {
        // Unlike VerifyAsync, this does not commit the open round first. Any typed answer reaches
        // the generator only through WithOpenRound.
        UiPromptRequest request = Request();
        await RunAsync(Step.AddAnother, async () =>
        {
            GeneratedUiSection section = await Generator.GenerateSectionAsync(request);
            _totalCost = _totalCost.Add(section.Cost);
            _sections.Add(section.Markdown);
            // Clearing the inputs also resets the thread, so Ready becomes false and the page
            // returns to "Verify" for the next section. The drafted sections and the total cost
            // are kept.
            ResetInputs();
            Toast.Success("Section added — describe the next UI.");
        });
    }

    private async Task AcceptAsync()
    {
        string? writtenPath = null;

        UiPromptRequest request = Request();
        await RunAsync(Step.Accept, async () =>
        {
            GeneratedUiSection final = await Generator.GenerateSectionAsync(request);
            _totalCost = _totalCost.Add(final.Cost);

            // The sections are combined in a local list first, so _sections stays unchanged if
            // generation or the write throws. After a failure, a retry does not duplicate the
            // earlier drafts.
            List<string> allSections = [.. _sections, final.Markdown];
            writtenPath = await WriteUiFileAsync(allSections);

            // _sections is replaced only after the file write returns, so it matches what was
            // written.
            _sections.Clear();
            _sections.AddRange(allSections);
        });

        // RunAsync stores the activity's result in _error. The page navigates away only when that
        // result is null; otherwise it stays open with the error shown and every input kept.
        if (_error is null)
        {
            // The leave guard is released just before this deliberate navigation, so accepting
            // does not trigger the unsaved-changes prompt.
            _leaveGuard?.AllowNext();
            // The path is escaped for the query string. For example, docs/ui.md becomes
            // ?open=docs%2Fui.md. When no project is open there is no path, and the page goes to
            // /tests with no query.
            string openQuery = writtenPath is { Length: > 0 } ? $"?open={Uri.EscapeDataString(writtenPath)}" : "";
            Nav.NavigateTo($"/tests{openQuery}");
        }
    }

    /// <summary>Writes the sections to the project's UI file and reports whether it was created or updated.</summary>
    /// <returns>The path of the written file within the project, or null when no project is open.</returns>
    private async Task<string?> WriteUiFileAsync(IReadOnlyList<string> sections)
    {
        // With no project open, nothing is written and no toast is shown.
        Domain.Project? project = Project.Current;
        if (project is null) return null;

        (Domain.File file, bool created) = await ForgeResults.WriteUiSectionsAsync(project, TargetFile, sections);
        string count = $"{sections.Count} UI {(sections.Count == 1 ? "section" : "sections")}";

        Toast.Success(created
            ? $"Created {file.RelativePath} with {count}."
            : $"Updated {file.RelativePath} with {count}.");

        return file.RelativePath;
    }

    private async Task RunAsync(Step step, Func<Task> action)
    {
        // The previous error is cleared first, so a stale message is not shown while the new step
        // runs.
        _error = null;
        _error = await _activity.RunAsync(step, action);
    }

    private void ResetInputs()
    {
        _attachments.Clear();
        _description = "";
        _thread.Reset();
    }

    private enum Step
    {
        Verify,
        AddAnother,
        Accept,
    }
}
