using System;
using System.Threading.Tasks;
using BridaVan.TestCenter.Components.Utils;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BridaVan.TestCenter.Services.Git;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// Asks for a repository URL, then clones it into a folder the user picks
/// and opens that clone as a project.
/// </summary>
public class GitCloneDialog : ComponentBase
{
    /// <summary>
    /// Shared by the URL and subfolder fields so both look the same; font-mono keeps long paths and
    /// URLs readable.
    /// </summary>
    private const string TextInputClass =
        "w-full h-9 px-2.5 text-sm border border-input rounded-md bg-background text-foreground outline-none focus:border-ring focus:ring-2 focus:ring-ring/20 transition-colors font-mono";

    private ElementReference _overlay;
    private bool _overlayFocused;
    private bool _busy;
    /// <summary>
    /// Polled by the clone through a callback rather than a token. It is set by Cancel and reset in
    /// the finally of CloneAsync.
    /// </summary>
    private bool _cancelRequested;

    private string _url = string.Empty;
    private string _subfolder = string.Empty;
    private string? _progress;
    private string? _error;
    private string? _replacedUrl;

    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private IFolderPicker FolderPicker { get; set; } = null!;
    [Inject] private ProjectManager Project { get; set; } = null!;

    [Parameter] public bool Open { get; set; }
    /// <summary>
    /// Closing never sets Open here; it only raises OpenChanged(false), so the parent must feed the
    /// new value back in.
    /// </summary>
    [Parameter] public EventCallback<bool> OpenChanged { get; set; }

    /// <summary>When checked, clone into the chosen folder and open a subfolder as the project.</summary>
    private bool _openSubfolder;

    /// <summary>
    /// True when a pasted page link pointed into a folder that was filled in
    /// as the subfolder. Any edit of the URL clears it.
    /// </summary>
    private bool _subfolderFromLink;

    /// <summary>Any edit takes ownership of the field, including clearing it.</summary>
    private string Url
    {
        // The setter is the path for user typing only. CloneAsync writes _url directly so that a
        // link replacement keeps its warning and subfolder flag.
        get => _url;
        set
        {
            _url = value;
            _replacedUrl = null;
            _subfolderFromLink = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Open)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fixed inset-0 z-50 flex items-center justify-center bg-black/40 backdrop-blur-sm");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        // tabindex -1 makes the overlay focusable from code, so it receives Escape key presses
        // without entering the tab order.
        builder.AddAttribute(4, "tabindex", "-1");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleBackdropClickAsync));
        builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDownAsync));
        builder.AddElementReferenceCapture(7, reference => _overlay = reference);

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "w-full max-w-md mx-4 rounded-lg border bg-card shadow-xl flex flex-col");
        builder.AddAttribute(10, "style", "max-height: 85vh");
        // Clicks inside the card must not bubble to the overlay, or every click in the form would
        // close the dialog.
        builder.AddEventStopPropagationAttribute(11, "onclick", true);

        builder.OpenElement(12, "header");
        builder.AddAttribute(13, "class", "px-5 py-3 border-b flex items-center gap-2 shrink-0");
        builder.OpenComponent<LucideIcon>(14);
        builder.AddComponentParameter(15, "Name", "git-branch");
        builder.AddComponentParameter(16, "Size", 16);
        builder.AddComponentParameter(17, "Class", "text-muted-foreground");
        builder.CloseComponent();
        builder.AddMarkupContent(18, "\n                ");
        builder.AddMarkupContent(19, "<h2 class=\"text-base font-semibold\">Clone from Git</h2>");
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n\n            ");

        builder.OpenElement(21, "form");
        // Enter in a field and the Clone button both reach CloneAsync; its _busy check keeps the
        // two from starting two clones.
        builder.AddAttribute(22, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, CloneAsync));
        builder.AddEventPreventDefaultAttribute(23, "onsubmit", true);
        builder.AddAttribute(24, "class", "px-5 py-4 space-y-3");
        builder.AddAttribute(25, "style", "overflow-y: auto");

        builder.OpenElement(26, "label");
        builder.AddAttribute(27, "class", "flex flex-col gap-1");
        builder.AddMarkupContent(28, "<span class=\"text-xs font-medium text-muted-foreground uppercase tracking-wider\">Repository URL</span>\n                    ");
        builder.OpenElement(29, "input");
        builder.AddAttribute(30, "type", "text");
        builder.AddAttribute(31, "class", TextInputClass);
        builder.AddAttribute(32, "placeholder", "https://github.com/org/repo.git  or  git@github.com:org/repo.git");
        builder.AddAttribute(33, "disabled", _busy);
        builder.AddAttribute(34, "value", BindConverter.FormatValue(Url));
        // Binding through Url means any keystroke clears the replaced-URL warning and the
        // subfolder-from-link flag.
        builder.AddAttribute(35, "oninput", EventCallback.Factory.CreateBinder(this, value => Url = value, Url));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n\n                ");

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "flex flex-col gap-1.5");
        builder.OpenElement(39, "label");
        builder.AddAttribute(40, "class", "flex items-center gap-2 text-xs");
        builder.OpenElement(41, "input");
        builder.AddAttribute(42, "type", "checkbox");
        builder.AddAttribute(43, "class", "h-3.5 w-3.5 rounded border-input");
        builder.AddAttribute(44, "checked", _openSubfolder);
        builder.AddAttribute(45, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, HandleOpenSubfolderChanged));
        builder.AddAttribute(46, "disabled", _busy);
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n                        ");
        builder.AddMarkupContent(48, "<span>Open a subfolder as the project</span>");
        builder.CloseElement();
        if (_openSubfolder)
        {
            builder.OpenElement(49, "input");
            builder.AddAttribute(50, "type", "text");
            builder.AddAttribute(51, "class", TextInputClass);
            builder.AddAttribute(52, "placeholder", "tests/desktop_client");
            builder.AddAttribute(53, "disabled", _busy);
            builder.AddAttribute(54, "value", BindConverter.FormatValue(_subfolder));
            // Bound to the field directly, so editing the subfolder leaves the link warning in
            // place.
            builder.AddAttribute(55, "oninput", EventCallback.Factory.CreateBinder(this, value => _subfolder = value, _subfolder));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(56, "\n                        ");
            builder.AddMarkupContent(57, "<p class=\"text-xs text-muted-foreground\">\n                            Path inside the repository. The whole repository is still\n                            cloned into the folder you pick next.\n                        </p>");
        }
        builder.CloseElement();

        if (_busy)
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "flex items-center gap-2 text-xs text-muted-foreground");
            builder.OpenComponent<LucideIcon>(60);
            builder.AddComponentParameter(61, "Name", "loader-circle");
            builder.AddComponentParameter(62, "Size", 13);
            builder.AddComponentParameter(63, "Class", "animate-spin shrink-0");
            builder.CloseComponent();
            builder.AddMarkupContent(64, "\n                        ");
            builder.OpenElement(65, "span");
            // _progress is null from the moment the folder is chosen until the first
            // ReportProgress call, so this placeholder fills that gap.
            builder.AddContent(66, _progress ?? "Connecting…");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(67, "<p class=\"text-xs text-muted-foreground\">\n                        Next you'll pick the folder to clone into; the repository becomes the project.\n                    </p>");
        }

        if (_replacedUrl is not null)
        {
            builder.OpenComponent<InlineWarning>(68);
            builder.AddAttribute(69, "ChildContent", (RenderFragment)RenderReplacedUrlWarning);
            builder.CloseComponent();
        }

        if (_error is not null)
        {
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "text-xs text-destructive bg-destructive/10 rounded-md px-3 py-2 whitespace-pre-wrap");
            builder.AddContent(79, _error);
            builder.CloseElement();
        }

        builder.OpenElement(80, "footer");
        builder.AddAttribute(81, "class", "flex items-center justify-end gap-2 pt-1");

        builder.OpenComponent<BbButton>(82);
        builder.AddComponentParameter(83, "Variant", ButtonVariant.Ghost);
        builder.AddComponentParameter(84, "Size", ButtonSize.Small);
        // Disabled only after a cancel request, so a second press cannot pile up requests. When
        // idle, Cancel closes instead.
        builder.AddComponentParameter(85, "Disabled", _cancelRequested);
        builder.AddComponentParameter(86, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleCancelAsync));
        builder.AddAttribute(87, "ChildContent", (RenderFragment)(content =>
            content.AddContent(88, _busy && _cancelRequested ? "Cancelling…" : "Cancel")));
        builder.CloseComponent();
        builder.AddMarkupContent(89, "\n                    ");

        builder.OpenComponent<BbButton>(90);
        builder.AddComponentParameter(91, "Variant", ButtonVariant.Default);
        builder.AddComponentParameter(92, "Size", ButtonSize.Small);
        // The same whitespace test as the trimmed check in CloneAsync, so the button is enabled
        // only when a click can do something.
        builder.AddComponentParameter(93, "Disabled", _busy || string.IsNullOrWhiteSpace(_url));
        builder.AddComponentParameter(94, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloneAsync));
        builder.AddAttribute(95, "ChildContent", (RenderFragment)RenderCloneButtonContent);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderReplacedUrlWarning(RenderTreeBuilder content)
    {
        // The sequence numbers 70–76 sit between the warning's parent (68–69) and the error block
        // (77), so the split into a method keeps the frame order intact.
        content.AddMarkupContent(70, "<strong class=\"font-semibold\">The URL was replaced.</strong>\n                        Git can only ever clone a whole repository, and\n                        ");
        content.OpenElement(71, "span");
        content.AddAttribute(72, "class", "font-mono break-all");
        content.AddContent(73, _replacedUrl);
        content.CloseElement();
        content.AddMarkupContent(74, "\n                        points at a page inside one — the field now holds the\n                        repository itself.\n");
        if (_subfolderFromLink)
        {
            content.AddMarkupContent(75, "\n                                The folder it pointed at is filled in below, so\n                                you still end up where you were looking.\n                            ");
        }
        content.AddMarkupContent(76, "                        Press Clone to continue.\n                    ");
    }

    private void RenderCloneButtonContent(RenderTreeBuilder content)
    {
        if (_busy)
        {
            content.AddMarkupContent(96, "<span>Cloning…</span>");
            return;
        }

        content.OpenComponent<LucideIcon>(97);
        content.AddComponentParameter(98, "Name", "download");
        content.AddComponentParameter(99, "Size", 13);
        content.AddComponentParameter(100, "Class", "mr-1.5");
        content.CloseComponent();
        content.AddMarkupContent(101, "\n                            ");
        content.AddMarkupContent(102, "<span>Clone</span>");
    }

    private async Task HandleKeyDownAsync(KeyboardEventArgs e)
    {
        if (e.Key == "Escape")
        {
            await HandleBackdropClickAsync();
        }
    }

    private void HandleOpenSubfolderChanged(ChangeEventArgs e)
    {
        // Anything other than a boxed true, null included, counts as unchecked.
        _openSubfolder = e.Value is bool isChecked && isChecked;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus the overlay once per opening so Escape works right away. Resetting the flag on
        // close makes the next opening focus again.
        if (Open && !_overlayFocused)
        {
            _overlayFocused = true;
            await _overlay.FocusAsync();
        }
        else if (!Open)
        {
            _overlayFocused = false;
        }
    }

    private async Task CloneAsync()
    {
        // Trimmed here, but the field keeps what the user typed; a blank or whitespace-only URL
        // does nothing.
        var url = _url.Trim();
        if (url.Length == 0 || _busy)
        {
            return;
        }

        // A page link is not something git can fetch, so turn it into the
        // repository plus a subfolder.
        if (GitUrl.TryParseWebLink(url, out var repositoryUrl, out var subfolder))
        {
            _url = repositoryUrl;
            _error = null;
            _replacedUrl = url;
            // With no subfolder in the link, the existing subfolder field and checkbox are left as
            // they were.
            _subfolderFromLink = subfolder.Length > 0;
            if (_subfolderFromLink)
            {
                _subfolder = subfolder;
                _openSubfolder = true;
            }
            return;
        }

        var problem = GitUrl.CloneUrlProblem(url);
        if (problem is not null)
        {
            _error = problem;
            _replacedUrl = null;
            return;
        }

        // From here until finally, the fields are disabled and Escape or backdrop clicks are
        // ignored, while Cancel only flags _cancelRequested.
        _busy = true;
        _cancelRequested = false;
        _progress = "Choose a destination folder…";
        _error = null;
        _replacedUrl = null;
        try
        {
            var destination = await FolderPicker.PickFolderAsync(
                "Choose where to clone the repository",
                Project.SuggestedInitialDirectory());
            // An empty or null result means the picker was dismissed. The finally block still
            // clears _busy, and the dialog stays open with its inputs.
            if (string.IsNullOrEmpty(destination))
            {
                return;
            }

            _progress = null;
            var chosenSubfolder = _openSubfolder ? _subfolder : null;
            var result = await GitCloneService.CloneAsync(
                url, destination, chosenSubfolder, ReportProgress, () => _cancelRequested);

            // SubfolderMissing still opens a project, which is ProjectRoot. The warning below
            // names the clone instead of the subfolder.
            await Project.OpenAsync(result.ProjectRoot);
            if (result.SubfolderMissing)
            {
                Toast.Warning(
                    $"Cloned {System.IO.Path.GetFileName(result.CloneRoot)}, but it has no folder " +
                    $"'{_subfolder.Trim()}' — opened the repository instead.");
            }
            else
            {
                Toast.Success($"Cloned {Project.Current?.Name}");
            }
            // CloseAsync runs before finally, so the flags it leaves untouched (_busy, _progress)
            // are reset afterwards as usual.
            await CloseAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (GitOperationException ex)
        {
            _error = ex.Message;
        }
        catch (ProjectOperationException ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
            _cancelRequested = false;
            _progress = null;
        }
    }

    /// <remarks>
    /// May be called off the renderer's thread, so a raw
    /// <c>StateHasChanged</c> would race it. Routing through
    /// <see cref="ComponentBase.InvokeAsync(Action)"/> queues the update onto
    /// the correct synchronization context without blocking the caller.
    /// </remarks>
    private void ReportProgress(string message)
    {
        // Repeated identical messages would each queue a render, so they are dropped here.
        if (message == _progress)
        {
            return;
        }

        _progress = message;
        _ = InvokeAsync(StateHasChanged);
    }

    private Task HandleCancelAsync()
    {
        if (!_busy)
        {
            // When nothing is running, Cancel simply closes the dialog.
            return CloseAsync();
        }

        _cancelRequested = true;
        return Task.CompletedTask;
    }

    private Task HandleBackdropClickAsync()
    {
        if (!_busy)
        {
            return CloseAsync();
        }
        // While a clone runs, Escape and backdrop clicks do nothing; only Cancel can stop it.
        return Task.CompletedTask;
    }

    private async Task CloseAsync()
    {
        // These fields are cleared so that the next opening starts empty. _busy and _progress are
        // left to the caller's finally.
        _url = string.Empty;
        _error = null;
        _replacedUrl = null;
        _openSubfolder = false;
        _subfolder = string.Empty;
        _subfolderFromLink = false;
        await OpenChanged.InvokeAsync(false);
    }
}
