using BridaVan.TestCenter.Components.Forge;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Components;
using BridaVan.TestCenter.Services;
using BridaVan.TestCenter.Services.Forge;
using BridaVan.TestCenter.Domain;
using BridaVan.Projects.Forge;
using BridaVan.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using File = BridaVan.TestCenter.Domain.File;

namespace BridaVan.TestCenter.Components.Pages.Utils;

/// <summary>
/// ToolForge — turn a <b>structured description</b> into a custom tool.
///
/// The description names the fields the tool takes (name and type), what it
/// returns and the device it needs. ToolForge hands that description to the
/// model, which checks it first and, once it has understood it, drafts the tool
/// following the BridaVan tool contract.
/// </summary>
[Microsoft.AspNetCore.Components.Route("/utils/custom/generate")]
public class UtilsGenerateTool : ComponentBase
{
  private string _description = "";
  private string _examplePath = "";
  private ExampleSource _examples = ExampleSource.None;
  private readonly List<ForgeAttachment> _attachments = [];
  private readonly ForgeThread _thread = new();
  private ForgeCost _totalCost = ForgeCost.None;
  private readonly ForgeActivity<Step> _activity = new();

  private string? _exampleError;
  private GeneratedCustomTool? _generated;
  private GeneratedCustomTool? _failed;
  private string? _error;

  protected override async Task OnParametersSetAsync()
  {
    // Blazor calls this on every parameter set, re-renders included; comparing with the last
    // resolved value keeps an unchanged edit link from throwing away the checked-out tool and
    // re-reading the file.
    if (string.Equals(_resolvedEdit, Edit, StringComparison.Ordinal))
    {
      return;
    }
    // Recorded before the checks below, so an empty or unknown name is resolved once too and its
    // error is not recomputed on each render.
    _resolvedEdit = Edit;
    // Clearing all three first means a new edit link never shows the previous tool or its error,
    // even when the lookup below fails.
    _editFile = null;
    _editing = null;
    _editError = null;
    if (string.IsNullOrEmpty(Edit) || Project.Current is not { } project)
    {
      return;
    }
    // The file name is vetted by EditedTool before the project is searched; a name that fails that
    // check, or a project with no CustomTools, leaves tool null and falls into the error below.
    var tool = EditedTool.IsEditableFileName(Edit) ? project.CustomTools?.Nodes
      .OfType<File>()
      .FirstOrDefault(f => string.Equals(f.Name, Edit, StringComparison.OrdinalIgnoreCase)) : null;
    if (tool is null)
    {
      _editError = $"“{Edit}” is not a custom tool in utils/custom_tools/ — ToolForge can only edit a .cs file there.";
      return;
    }
    try
    {
      var source = await tool.ReadTextAsync();
      // _editing and _editFile are only set once the read has succeeded, so IsEditMode is never
      // true for a tool whose source could not be loaded.
      _editing = new EditedTool(tool.Name, source);
      _editFile = tool;
      // The fix text only seeds an empty description, so anything the tester has already typed is
      // never overwritten by the query string.
      if (!string.IsNullOrWhiteSpace(Fix) && string.IsNullOrWhiteSpace(_description))
      {
        _description = Fix;
      }
    }
    catch (Exception e) when (Boundary.Tolerates(e))
    {
      // Only exceptions Boundary.Tolerates accepts become the edit error; any other exception
      // propagates out of the lifecycle method.
      _editError = e.Message;
    }
  }

  /// <summary>
  /// Make a built tool editable: open it at <c>edit=&lt;file&gt;</c>, where the current
  /// source is checked out and <see cref="Generator"/> reworks it instead of building a new one.
  /// </summary>
  [Microsoft.AspNetCore.Components.Parameter, SupplyParameterFromQuery(Name = "edit")]
  public string? Edit { get; set; }

  /// <summary>
  /// Open ToolForge on a built tool with its compile errors prefilled as the description,
  /// so <b>Verify &amp; repair</b> is one click away.
  /// </summary>
  [Microsoft.AspNetCore.Components.Parameter, SupplyParameterFromQuery(Name = "fix")]
  public string? Fix { get; set; }

  /// <summary>
  /// The name is escaped, so spaces, '&amp;' or '#' in a file name cannot break the query string.
  /// </summary>
  public static string EditUrl(string fileName) => $"/utils/custom/generate?edit={Uri.EscapeDataString(fileName)}";

  /// <summary>The edit link, with what failed to compile asked to be fixed.</summary>
  public static string FixUrl(string fileName, IReadOnlyList<string> errors) =>
    EditUrl(fileName) + $"&fix={Uri.EscapeDataString("Make this tool compile. The compile check reports:\n" + string.Join("\n", errors.Take(MaxFixErrors)))}";

  /// <summary>
  /// Caps the compile errors FixUrl puts into the query string.
  /// </summary>
  private const int MaxFixErrors = 10;
  private File? _editFile;  // The checked-out tool file; a successful build is written back onto it.
  private EditedTool? _editing;
  private string? _editError;
  private string? _resolvedEdit;

  /// <summary>
  /// True only after a tool file was found and read successfully in OnParametersSetAsync.
  /// </summary>
  private bool IsEditMode => _editing is not null;

  /// <summary>
  /// Per mode: a fresh tool asks for what it does, an edit asks for only what should change —
  /// the model already has the current source and every past turn.
  /// </summary>
  private string DescriptionPlaceholder =>
    IsEditMode
      ? "What should change? e.g. \"also accept base64 input\" or \"the login field is called user_name\"."
      : "What should the tool do? Which input fields does it take (name + type)? What does it return? Which device does it need (desktop / web / android / ios / none)?";

  /// <summary>Pick the folder of existing code to port from.</summary>
  private Func<string, Task<string?>> ExamplesBrowse => FolderPicker.AsBrowse("Pick a folder of example source");

  /// <summary>
  /// Reads the folder in _examplePath and replaces _examples with what was found; an empty or blank
  /// path clears the examples without touching disk.
  /// </summary>
  private async Task ReadExamplesAsync()
  {
    _exampleError = null;
    if (string.IsNullOrWhiteSpace(_examplePath))
    {
      _examples = ExampleSource.None;
      return;
    }
    // Runs as a tracked activity, so the spinner shows and Busy, and with it InputsLocked, holds
    // while the folder is read.
    await _activity.RunAsync(Step.ReadExamples, async () =>
    {
      try
      {
        var read = await ExampleSourceReader.ReadAsync(_examplePath);
        // Stored even when empty, so FolderPath stays available to tell a missing folder from one
        // with no source files.
        _examples = read;
        if (read.IsEmpty)
        {
          // An empty result is split into two messages by checking the folder on disk; a null
          // FolderPath is checked as "" and reads as missing.
          _exampleError = Directory.Exists(read.FolderPath ?? "") ? "No source files in that folder." : "That folder doesn't exist.";
        }
      }
      catch (Exception e) when (Boundary.Tolerates(e))
      {
        // A failed read leaves no partial sources behind; the model then gets no examples.
        _examples = ExampleSource.None;
        _exampleError = e.Message;
      }
    });
  }

  /// <summary>
  /// Also clears any read error, so the field returns to its untouched state.
  /// </summary>
  private void ClearExamples()
  {
    _examplePath = "";
    _examples = ExampleSource.None;
    _exampleError = null;
  }

  /// <summary>A running video upload holds the inputs off.</summary>
  private bool _videoBusy;

  /// <summary>
  /// Everything here is settled the moment the first round starts: <c>_editFile</c> already
  /// holds what the accepted tool overwrites, and the examples and video travel with each
  /// round's own prompt — not with the next one.
  /// </summary>
  private bool InputsLocked => _activity.Busy || _videoBusy || _thread.Rounds.Count > 0;

  /// <summary>The video on file, if there is one — the same at most-one the model gets.</summary>
  private VideoAttachment? AttachedVideo => _attachments.OfType<VideoAttachment>().FirstOrDefault();

  /// <summary>
  /// Driven by ForgeVideoInput; while true, InputsLocked holds and CanVerify is false.
  /// </summary>
  private void SetVideoBusy(bool busy) => _videoBusy = busy;

  /// <summary>A video stands on its own — attaching one replaces the last, whatever its name.</summary>
  private void AddVideo(VideoAttachment video)
  {
    // Any earlier video is dropped first, so _attachments holds at most one VideoAttachment
    // whatever the names.
    _attachments.RemoveAll(a => a is VideoAttachment);
    _attachments.Add(video);
  }

  /// <summary>
  /// Whether the tester has put anything in — a description, an answer, an attachment. A generated
  /// tool needs none of that, so producing one never counts as in-flight work.
  /// </summary>
  private bool HasTypedInput =>
    !string.IsNullOrWhiteSpace(_description) || !string.IsNullOrWhiteSpace(_thread.Answer) || _attachments.Count > 0;

  /// <summary>Verified or failed since — the discussion behind the next <b>Verify</b>.</summary>
  private bool HasReviewState => _thread.HasStarted || _failed is not null;

  /// <summary>
  /// Whether leaving now would lose anything. A generated tool is on disk, so leaving keeps
  /// it; everything before that is the tester's — the description, the sources read in, the
  /// verdict, the model's understanding.
  /// </summary>
  private bool HasUnsavedProgress => _generated is null && (HasTypedInput || HasReviewState);

  /// <summary>
  /// The one description an email to the BridaVan solution team carries: the tester's own words
  /// plus the clarification thread. There is no canned asker sentence — the thread <i>is</i>
  /// the record of what was asked, answered and refused.
  /// </summary>
  private string DescriptionForEmail() => Request().TesterInput();

  /// <summary>
  /// Built fresh on each call; the attachments are copied into an array, so later uploads or
  /// removals do not change a request already in flight. The thread includes the open round, so an
  /// unsent answer goes out with this request.
  /// </summary>
  private CustomToolRequest Request() => new(_description, _examples, _attachments.ToArray(), _thread.WithOpenRound(), _editing);

  /// <summary>
  /// Forge the tool from the checked request. A tool that compiles is written to
  /// utils/custom_tools/; one that doesn't is kept to show what went wrong.
  /// </summary>
  private async Task GenerateAsync()
  {
    // Both outcomes from any earlier forge are cleared, so a stale failure is not shown while this
    // run is in progress.
    _error = null;
    _failed = null;
    // Taken before the activity starts, so the request reflects the inputs as they were when the
    // button was pressed.
    var request = Request();
    // RunAsync's result becomes _error, so an exception from the generator surfaces as the page's
    // error alert rather than escaping the handler.
    _error = await _activity.RunAsync(Step.Generate, async () =>
    {
      var response = await Generator.GenerateAsync(request);
      // Cost is added whether or not the tool compiled; a failed build still costs.
      _totalCost = _totalCost.Add(response.Cost);
      if (response.Compiled)
      {
        // Written before _generated is set, so the page only reports a tool once the write has
        // been attempted.
        await WriteToolAsync(response.FileName, response.CsharpSource);
        // In edit mode the shown name is that of the checked-out file, which the build overwrote,
        // not the name the model proposed.
        _generated = response with { FileName = _editFile?.Name ?? response.FileName };
      }
      else
      {
        // Only _failed is set; _generated stays null, so the verdict panel gives way to the
        // failure advisory.
        _failed = response;
      }
    });
  }

  private async Task WriteToolAsync(string name, string content)
  {
    // With no current project nothing is written and no toast appears, yet GenerateAsync still
    // sets _generated.
    if (Project.Current is not { } project)
    {
      return;
    }
    // With _editFile set, the existing file is overwritten; otherwise a new one is created under
    // the model's name.
    var saved = await ForgeResults.WriteToolAsync(project, name, content, _editFile);
    // The update message uses the name WriteToolAsync returned; the add message uses the requested
    // name.
    Toast.Success(_editFile is null ? $"Added utils/custom_tools/{name}" : $"Updated utils/custom_tools/{saved.Name}");
  }

  // ---------------------------------------------------------------------------
  // View
  // ---------------------------------------------------------------------------

  [Inject] private ToastService Toast { get; set; } = null!;
  [Inject] private NavigationManager Nav { get; set; } = null!;
  [Inject] private IFolderPicker FolderPicker { get; set; } = null!;
  [Inject] private ICustomToolGenerator Generator { get; set; } = null!;
  [Inject] private ProjectManager Project { get; set; } = null!;

  protected override void BuildRenderTree(RenderTreeBuilder builder)
  {
    builder.OpenComponent<PageTitle>(0);
    builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "ToolForge")));
    builder.CloseComponent();
    // Without a project only the title renders, and neither the guard nor the editor is built.
    if (Project.Current is null)
    {
      return;
    }
    builder.OpenComponent<UnsavedChangesGuard>(2);
    // Recomputed on every render, so the guard stops blocking navigation as soon as a tool has
    // been generated.
    builder.AddComponentParameter(3, "When", HasUnsavedProgress);
    builder.AddComponentParameter(4, "Title", "Leave ToolForge?");
    builder.AddComponentParameter(5, "Message", "Your tool description and the model's review aren't a saved tool yet. If you leave now, that progress will be lost.");
    builder.CloseComponent();
    builder.OpenComponent<FullPageEditor>(6);
    builder.AddComponentParameter(7, "Parent", "Custom tools");
    builder.AddComponentParameter(8, "Title", "ToolForge");
    builder.AddComponentParameter(9, "Description", Intro);
    builder.AddComponentParameter(10, "OnCancel", EventCallback.Factory.Create(this, Leave));
    // Always returns an empty error list; failures show in the page's own alerts instead.
    builder.AddComponentParameter(11, "OnSave", new Func<Task<IReadOnlyList<EditorError>>>(PrimaryAsync));
    builder.AddComponentParameter(12, "SaveText", PrimaryLabel);
    builder.AddComponentParameter(13, "SavingText", PrimaryBusyText);
    builder.AddComponentParameter(14, "CanSave", CanPrimary);
    builder.AddComponentParameter(15, "CancelText", "Close");
    builder.AddComponentParameter(16, "FooterNote", (RenderFragment)RenderFooterNote);
    builder.AddComponentParameter(17, "ChildContent", (RenderFragment)RenderBody);
    builder.CloseComponent();
  }

  /// <summary>Once the model is satisfied, a second look stays one click away beside the build.</summary>
  private void RenderFooterNote(RenderTreeBuilder builder)
  {
    // The extra Verify button only appears while a verdict is ready and nothing has been generated
    // yet; otherwise the primary button does all the work.
    if (_generated is not null || !Ready)
    {
      return;
    }
    builder.OpenComponent<BusyButton>(0);
    builder.AddComponentParameter(1, "Variant", ButtonVariant.Outline);
    builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create(this, VerifyAsync));
    builder.AddComponentParameter(3, "BusyText", "Checking…");
    builder.AddComponentParameter(4, "Disabled", !CanVerify);
    builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Verify again")));
    builder.CloseComponent();
  }

  private void RenderBody(RenderTreeBuilder builder)
  {
    builder.OpenElement(0, "div");
    builder.AddAttribute(1, "class", "space-y-6");
    RenderEditTarget(builder);
    RenderDescriptionField(builder);
    builder.OpenComponent<Section>(50);
    builder.AddComponentParameter(51, "ChildContent", (RenderFragment)RenderExampleSource);
    builder.CloseComponent();
    builder.OpenComponent<Section>(52);
    builder.AddComponentParameter(53, "Title", "Attachments (optional)");
    builder.AddComponentParameter(54, "Description", "Screenshots, JSON, YAML, CSV or other text files the tool should know — a sample config, an API response, a protocol dump — or a single source file (.py, .cs, …) to port, read like the example source above. They go to the model with every Verify and Forge, and stay in memory: nothing is written to the project.");
    builder.AddComponentParameter(55, "ChildContent", (RenderFragment)RenderAttachments);
    builder.CloseComponent();
    if (_error is { } error)
    {
      // Generation errors show above the review, so they stay visible alongside the thread.
      RenderErrorAlert(builder, 60, error);
    }
    RenderReview(builder);
    RenderResult(builder);
    builder.OpenComponent<CostLine>(150);
    builder.AddComponentParameter(151, "Cost", _totalCost);
    builder.AddComponentParameter(152, "Label", "Cost so far:");
    builder.CloseComponent();
    builder.CloseElement();
  }

  /// <summary>
  /// Child sequence numbers are offsets from sequence, so callers must leave at least four free
  /// numbers after the one they pass.
  /// </summary>
  private static void RenderErrorAlert(RenderTreeBuilder builder, int sequence, string message, string? testId = null)
  {
    builder.OpenComponent<BbAlert>(sequence);
    builder.AddComponentParameter(sequence + 1, "Variant", AlertVariant.Destructive);
    if (testId is not null)
    {
      builder.AddComponentParameter(sequence + 2, "data-testid", testId);
    }
    builder.AddComponentParameter(sequence + 3, "ChildContent", (RenderFragment)(alert =>
    {
      alert.OpenComponent<BbAlertDescription>(0);
      alert.AddComponentParameter(1, "ChildContent", (RenderFragment)(text => text.AddContent(0, message)));
      alert.CloseComponent();
    }));
    builder.CloseComponent();
  }

  /// <summary>Which tool an edit works on — or why it can't.</summary>
  private void RenderEditTarget(RenderTreeBuilder builder)
  {
    // An edit error takes the place of the target line; it and an edit target are never shown
    // together.
    if (_editError is { } editError)
    {
      RenderErrorAlert(builder, 10, editError, "edit-error");
      return;
    }
    if (_editing is not { } editing)
    {
      return;
    }
    builder.OpenElement(14, "div");
    builder.AddAttribute(15, "class", "flex items-center gap-2 text-xs");
    builder.AddAttribute(16, "data-testid", "edit-target");
    builder.OpenComponent<LucideIcon>(17);
    builder.AddComponentParameter(18, "Name", "pencil");
    builder.AddComponentParameter(19, "Size", 13);
    builder.AddComponentParameter(20, "Class", "text-muted-foreground shrink-0");
    builder.CloseComponent();
    builder.AddMarkupContent(21, "<span class=\"text-muted-foreground\">Editing</span>");
    builder.OpenElement(22, "span");
    builder.AddAttribute(23, "class", "font-mono font-medium truncate");
    builder.AddContent(24, "utils/custom_tools/");
    builder.AddContent(25, editing.FileName);
    builder.CloseElement();
    builder.AddMarkupContent(26, "<span class=\"ml-auto text-muted-foreground shrink-0\">current source is sent with every Verify and Forge</span>");
    builder.CloseElement();
  }

  private void RenderDescriptionField(RenderTreeBuilder builder)
  {
    builder.OpenComponent<BbField>(30);
    builder.AddComponentParameter(31, "ChildContent", (RenderFragment)(field =>
    {
      field.OpenComponent<BbFieldLabel>(0);
      field.AddComponentParameter(1, "For", "toolforge-description");
      field.AddComponentParameter(2, "ChildContent", (RenderFragment)(label => label.AddContent(0, IsEditMode ? "What should change" : "Structured description")));
      field.CloseComponent();
      field.OpenComponent<BbTextarea>(3);
      field.AddComponentParameter(4, "Id", "toolforge-description");
      field.AddComponentParameter(5, "UpdateTiming", UpdateTiming.Immediate);
      field.AddComponentParameter(6, "Placeholder", DescriptionPlaceholder);
      field.AddComponentParameter(7, "Disabled", InputsLocked);
      field.AddComponentParameter(8, "Class", "min-h-[9rem]");
      field.AddComponentParameter(9, "Value", _description);
      field.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _description = value));
      field.AddComponentParameter(11, "ValueExpression", (Expression<Func<string>>)(() => _description));
      field.CloseComponent();
    }));
    builder.CloseComponent();
  }

  /// <summary>The folder of existing code to port, and what was read from it.</summary>
  private void RenderExampleSource(RenderTreeBuilder builder)
  {
    builder.OpenComponent<BbField>(0);
    builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(field =>
    {
      field.OpenComponent<BbFieldLabel>(0);
      field.AddComponentParameter(1, "For", "toolforge-examples");
      field.AddComponentParameter(2, "ChildContent", (RenderFragment)(label =>
      {
        label.AddContent(0, "Example source ");
        label.AddMarkupContent(1, "<span class=\"text-muted-foreground font-normal\">(optional)</span>");
      }));
      field.CloseComponent();
      field.OpenComponent<BbFieldDescription>(3);
      field.AddComponentParameter(4, "ChildContent", (RenderFragment)(text => text.AddContent(0,
        "Point at a folder of working code — for example your Python SDK tools — and ToolForge ports it: it reads every source file and carries the logic over as is, asking only about the tool's contract and configuration. A single file can also be attached below.")));
      field.CloseComponent();
      field.OpenElement(5, "div");
      field.AddAttribute(6, "class", "flex items-center gap-2");
      field.OpenComponent<PathField>(7);
      field.AddComponentParameter(8, "Id", "toolforge-examples");
      field.AddComponentParameter(9, "Kind", PathKind.Folder);
      field.AddComponentParameter(10, "Browse", ExamplesBrowse);
      field.AddComponentParameter(11, "Placeholder", "C:\\path\\to\\example-project");
      field.AddComponentParameter(12, "Disabled", InputsLocked);
      field.AddComponentParameter(13, "Class", "flex-1 min-w-0");
      field.AddComponentParameter(14, "Value", _examplePath);
      field.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<string>(this, async value =>
      {
        _examplePath = value;
        await ReadExamplesAsync();
      }));
      field.CloseComponent();
      // Clear appears once a path is typed, even if nothing could be read from it, so a bad path
      // can be cleared too.
      if (!_examples.IsEmpty || !string.IsNullOrWhiteSpace(_examplePath))
      {
        field.OpenComponent<BbButton>(16);
        field.AddComponentParameter(17, "Variant", ButtonVariant.Ghost);
        field.AddComponentParameter(18, "Size", ButtonSize.Small);
        field.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearExamples));
        field.AddComponentParameter(20, "Disabled", InputsLocked);
        field.AddComponentParameter(21, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Clear")));
        field.CloseComponent();
      }
      field.CloseElement();
    }));
    builder.CloseComponent();
    // Sequence numbers here restart at 2 within this fragment; they only need to be unique inside
    // RenderExampleSource's own builder.
    if (_activity.IsRunning(Step.ReadExamples))
    {
      builder.OpenElement(2, "span");
      builder.AddAttribute(3, "class", "inline-flex items-center gap-1.5 text-xs text-muted-foreground");
      builder.OpenComponent<BbSpinner>(4);
      builder.AddComponentParameter(5, "Size", SpinnerSize.Small);
      builder.CloseComponent();
      builder.AddContent(6, " Reading the example source…");
      builder.CloseElement();
    }
    if (_exampleError is { } exampleError)
    {
      // An error hides the file list, since a failed read sets _examples to None.
      RenderErrorAlert(builder, 10, exampleError);
      return;
    }
    if (_examples.IsEmpty)
    {
      return;
    }
    builder.OpenElement(20, "div");
    builder.AddAttribute(21, "class", "space-y-2");
    builder.OpenElement(22, "div");
    builder.AddAttribute(23, "class", "flex items-center gap-1.5 text-xs");
    builder.OpenComponent<LucideIcon>(24);
    builder.AddComponentParameter(25, "Name", "file-code");
    builder.AddComponentParameter(26, "Size", 13);
    builder.AddComponentParameter(27, "Class", "text-muted-foreground shrink-0");
    builder.CloseComponent();
    builder.OpenElement(28, "span");
    builder.AddAttribute(29, "class", "font-medium");
    // N0 formats the count with group separators in the current culture, e.g. 12345 as "12,345" in
    // English.
    builder.AddContent(30, $"{_examples.Files.Count} {(_examples.Files.Count == 1 ? "file" : "files")} · {_examples.TotalChars.ToString("N0")} characters");
    builder.CloseElement();
    builder.AddMarkupContent(31, "<span class=\"text-muted-foreground\">will be sent with every Verify and Forge</span>");
    builder.CloseElement();
    builder.OpenElement(32, "ul");
    builder.AddAttribute(33, "class", "bridavan-codeblock max-h-40 space-y-0.5");
    foreach (var source in _examples.Files)
    {
      builder.OpenElement(34, "li");
      builder.AddContent(35, source.RelativePath);
      builder.CloseElement();
    }
    builder.CloseElement();
    // The warning lists every skipped path, so the tester can see what the model will not receive.
    if (_examples.Truncated)
    {
      var skipped = _examples.Skipped;
      builder.OpenComponent<BbAlert>(36);
      builder.AddComponentParameter(37, "Variant", AlertVariant.Warning);
      builder.AddComponentParameter(38, "ChildContent", (RenderFragment)(alert =>
      {
        alert.OpenComponent<BbAlertTitle>(0);
        alert.AddComponentParameter(1, "ChildContent", (RenderFragment)(title =>
          title.AddContent(0, $"{skipped.Count} skipped — the model will not see {(skipped.Count == 1 ? "it" : "them")}")));
        alert.CloseComponent();
        alert.OpenComponent<BbAlertDescription>(2);
        alert.AddComponentParameter(3, "ChildContent", (RenderFragment)(description =>
        {
          description.OpenElement(0, "ul");
          description.AddAttribute(1, "class", "font-mono text-xs space-y-0.5 max-h-24 overflow-y-auto");
          foreach (var path in skipped)
          {
            description.OpenElement(2, "li");
            description.AddContent(3, path);
            description.CloseElement();
          }
          description.CloseElement();
        }));
        alert.CloseComponent();
      }));
      builder.CloseComponent();
    }
    builder.CloseElement();
  }

  private void RenderAttachments(RenderTreeBuilder builder)
  {
    builder.OpenComponent<AttachmentChips>(0);
    builder.AddComponentParameter(1, "Attachments", (IReadOnlyList<ForgeAttachment>)_attachments);
    builder.AddComponentParameter(2, "Locked", InputsLocked);
    builder.AddComponentParameter(3, "OnRemove", EventCallback.Factory.Create<string>(this, RemoveAttachment));
    builder.CloseComponent();
    // The upload area is replaced by a notice at 30 attachments; the video and a file upload can
    // still bring the total past this count.
    if (_attachments.Count < 30)
    {
      builder.OpenComponent<UploadArea>(4);
      builder.AddComponentParameter(5, "Accept", ForgeUploads.Accept);
      builder.AddComponentParameter(6, "AcceptLabel", "images, text files and source code");
      // 0 sets no per-drop limit in UploadArea; the 30-file cap above is applied only when the
      // area is rendered.
      builder.AddComponentParameter(7, "MaxFileCount", 0);
      builder.AddComponentParameter(8, "Disabled", InputsLocked);
      builder.AddComponentParameter(9, "OnFilesAdded", EventCallback.Factory.Create<IReadOnlyList<IBrowserFile>>(this, AddAttachmentsAsync));
      builder.AddComponentParameter(10, "Hint", "Images up to 15 MB, text files up to 200 KB.");
      builder.CloseComponent();
    }
    else
    {
      builder.OpenElement(11, "p");
      builder.AddAttribute(12, "class", "text-xs text-muted-foreground");
      builder.AddContent(13, "Maximum of 30 files reached.");
      builder.CloseElement();
    }
    builder.OpenComponent<ForgeVideoInput>(14);
    builder.AddComponentParameter(15, "Video", AttachedVideo);
    builder.AddComponentParameter(16, "Locked", InputsLocked);
    builder.AddComponentParameter(17, "OnAdded", EventCallback.Factory.Create<VideoAttachment>(this, AddVideo));
    builder.AddComponentParameter(18, "OnBusyChanged", EventCallback.Factory.Create<bool>(this, SetVideoBusy));
    builder.CloseComponent();
  }

  /// <summary>The rounds so far and what the model made of the latest one.</summary>
  private void RenderReview(RenderTreeBuilder builder)
  {
    // History is hidden once a forge failed, so the failure advisory stands on its own.
    if (_failed is null)
    {
      builder.OpenComponent<ForgeRoundHistory>(80);
      builder.AddComponentParameter(81, "Rounds", _thread.Rounds);
      builder.AddComponentParameter(82, "ForgeName", "ToolForge");
      builder.CloseComponent();
    }
    var verdict = _thread.Verdict;
    // Advisories and the verdict panel only show while no build outcome exists yet.
    var open = _generated is null && _failed is null;
    // The agent-task case is checked before Rejected, so a verdict that is both gets the narrowing
    // field, not the plain rejection.
    if (verdict is { IsAgentTask: true } && open)
    {
      builder.OpenComponent<AgentTaskAdvisory>(90);
      builder.AddComponentParameter(91, "Reason", verdict.RejectionReason);
      builder.AddComponentParameter(92, "Steps", verdict.AgentSteps);
      builder.CloseComponent();
      builder.OpenComponent<BbField>(93);
      builder.AddComponentParameter(94, "ChildContent", (RenderFragment)(field =>
      {
        field.OpenComponent<BbFieldLabel>(0);
        field.AddComponentParameter(1, "For", "toolforge-narrow");
        field.AddComponentParameter(2, "Class", "text-xs font-medium text-muted-foreground");
        field.AddComponentParameter(3, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Narrow the request")));
        field.CloseComponent();
        field.OpenComponent<BbTextarea>(4);
        field.AddComponentParameter(5, "Id", "toolforge-narrow");
        field.AddComponentParameter(6, "UpdateTiming", UpdateTiming.Immediate);
        field.AddComponentParameter(7, "Placeholder", "Only if part of this happens below the screen: describe just that part, then Verify again.");
        // Only Busy disables this field, not InputsLocked, because it has to stay editable after
        // the first round has locked the other inputs.
        field.AddComponentParameter(8, "Disabled", _activity.Busy);
        field.AddComponentParameter(9, "Class", "min-h-[4rem]");
        field.AddComponentParameter(10, "Value", _thread.Answer);
        field.AddComponentParameter(11, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _thread.Answer = value));
        field.AddComponentParameter(12, "ValueExpression", (Expression<Func<string>>)(() => _thread.Answer));
        field.CloseComponent();
      }));
      builder.CloseComponent();
    }
    else if (verdict is { Rejected: true } && open)
    {
      builder.OpenComponent<SolutionEngineerAdvisory>(100);
      builder.AddComponentParameter(101, "Title", "ToolForge can't build this as a custom tool");
      builder.AddComponentParameter(102, "Reason", string.IsNullOrWhiteSpace(verdict.RejectionReason) ? "This request is out of scope for custom-tool generation." : verdict.RejectionReason);
      builder.AddComponentParameter(103, "Detail", verdict.Understanding);
      builder.AddComponentParameter(104, "CopyText", DescriptionForEmail());
      builder.CloseComponent();
    }
    else if (_failed is { } failed)
    {
      var errors = failed.CompileErrors;
      builder.OpenComponent<SolutionEngineerAdvisory>(110);
      builder.AddComponentParameter(111, "Title", "ToolForge couldn't produce a working tool");
      builder.AddComponentParameter(112, "Reason", "We tried a few times, but the model never returned a tool that compiles.");
      // With no compile errors reported, the detail is left empty rather than showing a bare
      // heading.
      builder.AddComponentParameter(113, "Detail", errors is { Count: > 0 } ? "What went wrong on the last try:\n" + string.Join("\n", errors) : null);
      builder.AddComponentParameter(114, "CopyText", DescriptionForEmail());
      builder.CloseComponent();
    }
    else if (verdict is not null && _generated is null)
    {
      builder.OpenComponent<ForgeVerdictPanel>(120);
      builder.AddComponentParameter(121, "Verdict", verdict);
      builder.AddComponentParameter(122, "ReadyTitle", "Ready to generate");
      builder.AddComponentParameter(123, "ReadyPlaceholder", "Anything to correct or add before forging…");
      builder.AddComponentParameter(124, "Disabled", _activity.Busy);
      builder.AddComponentParameter(125, "Answer", _thread.Answer);
      builder.AddComponentParameter(126, "AnswerChanged", EventCallback.Factory.Create<string>(this, value => _thread.Answer = value));
      builder.CloseComponent();
    }
  }

  /// <summary>The tool that was written, as it now stands in the project.</summary>
  private void RenderResult(RenderTreeBuilder builder)
  {
    if (_generated is not { } tool)
    {
      return;
    }
    builder.OpenComponent<Section>(140);
    builder.AddComponentParameter(141, "Title", (IsEditMode ? "Updated" : "Added") + " utils/custom_tools/" + tool.FileName);
    builder.AddComponentParameter(142, "ChildContent", (RenderFragment)(section =>
    {
      section.OpenElement(0, "pre");
      section.AddAttribute(1, "class", "bridavan-codeblock max-h-80");
      section.OpenElement(2, "code");
      section.AddContent(3, tool.CsharpSource);
      section.CloseElement();
      section.CloseElement();
    }));
    builder.CloseComponent();
  }

  private string Intro =>
    IsEditMode
      ? "Describe what should change and ToolForge reworks the tool, following the BridaVan tool contract. It already has the current source. Review and accept; the file is replaced in place."
      : "Describe the tool and ToolForge drafts it, following the BridaVan tool contract. Review and accept; the file lands in utils/custom_tools/.";

  /// <summary>
  /// Where <b>Close</b> goes — back to the tool list.
  /// </summary>
  private void Leave() => Nav.NavigateTo("/utils/custom");

  /// <summary>The model understood the request and holds a finished program.</summary>
  private bool Ready => _thread.Verdict is { Sufficient: true };

  /// <summary>
  /// May <b>Verify</b> run. A description is what it checks — without one there is nothing to
  /// sanction.
  /// </summary>
  private bool CanVerify => !_activity.Busy && !_videoBusy && _editError is null && !string.IsNullOrWhiteSpace(_description);

  /// <summary>
  /// What the editor's primary button reads. A program in hand makes the same call become
  /// the build, in words plain enough to act on.
  /// </summary>
  private string PrimaryLabel => _generated is not null
      ? "Done"
      : Ready
        ? (IsEditMode ? "Accept & Update Tool" : "Accept & Forge Tool")
        : _thread.Verdict is null ? "Verify" : "Verify again";

  /// <summary>What the button reads while it works — never the idle label repeated.</summary>
  private string PrimaryBusyText => Ready ? "Forging the tool…" : "Checking…";

  /// <summary>
  /// A generated tool always allows Done; a ready verdict allows Forge only when idle; otherwise
  /// the Verify rules apply.
  /// </summary>
  private bool CanPrimary => _generated is not null ? true : Ready ? !_activity.Busy : CanVerify;

  /// <summary>A program in hand closes as done; an understood request builds it; a description checks it.</summary>
  private async Task<IReadOnlyList<EditorError>> PrimaryAsync()
  {
    // The order matters: a generated tool wins over a ready verdict, which still holds after
    // forging.
    if (_generated is not null)
    {
      Leave();
    }
    else if (Ready)
    {
      await GenerateAsync();
    }
    else
    {
      await VerifyAsync();
    }
    return [];
  }

  /// <summary>
  /// Attach screenshots or data files. They are read into memory and kept for the request;
  /// nothing is written to the project.
  /// </summary>
  private async Task AddAttachmentsAsync(IReadOnlyList<IBrowserFile> files)
  {
    // Files are attached one at a time so each read sees the attachments already added before it.
    _error = null;
    foreach (var file in files)
    {
      await AttachAsync(file);
    }
  }

  private async Task AttachAsync(IBrowserFile file)
  {
    try
    {
      // The current attachments are passed in so ForgeUploads can judge the new file against them.
      var upload = await ForgeUploads.ReadAsync(file, _attachments);
      if (upload is RejectedUpload rejected)
      {
        Toast.Error(rejected.Reason, "Can't attach");
        return;
      }
      if (upload is AcceptedUpload { Attachment: var read })
      {
        // A re-upload with the same name replaces the old one (ordinal comparison) instead of
        // adding a duplicate.
        _attachments.RemoveAll(a => a.Name == read.Name);
        _attachments.Add(read);
      }
    }
    catch (Exception e) when (Boundary.Tolerates(e))
    {
      // An unreadable file is reported by a toast and skipped; the others in the same drop are
      // still attached.
      Toast.Error($"{file.Name}: {e.Message}", "Couldn't read the file");
    }
  }

  private void RemoveAttachment(string name) =>
    _attachments.RemoveAll(a => string.Equals(a.Name, name, StringComparison.Ordinal));

  private async Task VerifyAsync()
  {
    // Guards the footer button path too; without a description there is nothing to send.
    if (string.IsNullOrWhiteSpace(_description))
    {
      return;
    }
    _error = null;
    // The request is built before the open round is committed, so it carries the pending answer
    // exactly once.
    var request = Request();
    _thread.CommitOpenRound();
    _error = await _activity.RunAsync(Step.Verify, async () =>
    {
      var verdict = await Generator.VerifyAsync(request);
      _thread.Show(verdict);
      _totalCost = _totalCost.Add(verdict.Cost);
      // A fresh verdict clears any earlier build outcome, so the review panel reflects this round.
      _generated = null;
      _failed = null;
    });
  }

  /// <summary>The step the page is working on — only one runs at a time.</summary>
  private enum Step { ReadExamples, Verify, Generate }
}
