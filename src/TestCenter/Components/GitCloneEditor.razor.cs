using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Threading.Tasks;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BridaVan.TestCenter.Services.Git;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components;

public class GitCloneEditor : ComponentBase
{
    /// <summary>
    /// The form reads _url directly and only edits go through Url, so writes made by the editor
    /// itself do not clear the notice.
    /// </summary>
    private string _url = string.Empty;
    private string _subfolder = string.Empty;

    /// <summary>
    /// The repository URL as typed. Editing it drops any notice about a replaced web link,
    /// since that notice described a value that is no longer in the field.
    /// </summary>
    private string Url
    {
        get => _url;
        set
        {
            _url = value;
            // Any edit clears the notice, so the notice never describes a value that is no longer
            // in the field.
            _replacedUrl = null;
            _subfolderFromLink = false;
        }
    }

    private bool _busy;

    /// <summary>
    /// Set by the Cancel button while a clone is running; the clone service polls it.
    /// </summary>
    private bool _cancelRequested;

    private string? _progress;
    private string? _error;

    /// <summary>
    /// The web link that was typed, when <see cref="_url"/> now holds the repository
    /// recovered from it by <see cref="GitUrl.TryParseWebLink"/>.
    /// </summary>
    private string? _replacedUrl;

    private bool _openSubfolder;

    /// <summary>
    /// Set while <see cref="_subfolder"/> was filled in from the folder path of a web link.
    /// Drives the extra sentence in the <see cref="_replacedUrl"/> notice.
    /// </summary>
    private bool _subfolderFromLink;

    [Inject]
    private ToastService Toast { get; set; } = null!;

    [Inject]
    private IFolderPicker FolderPicker { get; set; } = null!;

    [Inject]
    private ProjectManager Project { get; set; } = null!;

    /// <summary>Raised when the editor is cancelled while no clone is running.</summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// Raised once a clone has finished and the new project has been opened.
    /// </summary>
    [Parameter]
    public EventCallback OnCloned { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FullPageEditor>(0);
        builder.AddComponentParameter(1, "Parent", "Start");
        builder.AddComponentParameter(2, "Title", "Clone from Git");
        builder.AddComponentParameter(3, "Description", "A repository becomes the project. Next you pick the folder to clone it into.");
        builder.AddComponentParameter(4, "SaveText", "Clone");
        builder.AddComponentParameter(5, "SavingText", "Cloning…");
        // A URL made only of whitespace keeps Clone disabled, which matches the trim in
        // CloneAsync.
        builder.AddComponentParameter(6, "CanSave", !_busy && !string.IsNullOrWhiteSpace(_url));
        builder.AddComponentParameter(7, "CancelText", _busy && _cancelRequested ? "Cancelling…" : "Cancel");
        builder.AddComponentParameter(8, "OnSave", new Func<Task<IReadOnlyList<EditorError>>>(SaveAsync));
        builder.AddComponentParameter(9, "OnCancel", EventCallback.Factory.Create(this, HandleCancelAsync));
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)BuildForm);
        builder.CloseComponent();
    }

    private void BuildForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "form");
        builder.AddAttribute(1, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, CloneAsync));
        // Default form submission is prevented, so pressing Enter in a field runs CloneAsync
        // without a page navigation.
        builder.AddEventPreventDefaultAttribute(2, "onsubmit", true);
        builder.AddAttribute(3, "class", "flex flex-col gap-4");

        builder.OpenComponent<Section>(4);
        builder.AddComponentParameter(5, "Title", "Repository");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)BuildRepositoryFields);
        builder.CloseComponent();

        if (_busy)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "flex items-center gap-2 text-xs text-muted-foreground");
            builder.OpenComponent<BbSpinner>(9);
            builder.AddComponentParameter(10, "Size", SpinnerSize.Small);
            builder.CloseComponent();
            builder.OpenElement(11, "span");
            builder.AddContent(12, _progress ?? "Connecting…");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_replacedUrl != null)
        {
            builder.OpenComponent<BbAlert>(13);
            builder.AddComponentParameter(14, "Variant", AlertVariant.Warning);
            builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<BbAlertDescription>(0);
                alert.AddComponentParameter(1, "ChildContent", (RenderFragment)BuildReplacedUrlNotice);
                alert.CloseComponent();
            }));
            builder.CloseComponent();
        }

        if (_error != null)
        {
            builder.OpenComponent<BbAlert>(16);
            builder.AddComponentParameter(17, "Variant", AlertVariant.Destructive);
            builder.AddComponentParameter(18, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<BbAlertDescription>(0);
                alert.AddComponentParameter(1, "Class", "whitespace-pre-wrap");
                // The wrapping style keeps line breaks that appear in multi-line messages from git
                // or the project service.
                alert.AddComponentParameter(2, "ChildContent", (RenderFragment)(description => description.AddContent(0, _error)));
                alert.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void BuildRepositoryFields(RenderTreeBuilder builder)
    {
        builder.OpenComponent<BbField>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(field =>
        {
            field.OpenComponent<BbFieldLabel>(0);
            field.AddComponentParameter(1, "For", "git-clone-url");
            field.AddComponentParameter(2, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Repository URL")));
            field.CloseComponent();

            field.OpenComponent<CodeInput>(3);
            field.AddComponentParameter(4, "Id", "git-clone-url");
            field.AddComponentParameter(5, "UpdateTiming", UpdateTiming.Immediate);
            field.AddComponentParameter(6, "Placeholder", "https://github.com/org/repo.git  or  git@github.com:org/repo.git");
            field.AddComponentParameter(7, "AriaLabel", "Repository URL");
            field.AddComponentParameter(8, "Disabled", _busy);
            field.AddComponentParameter(9, "Value", Url);
            field.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Url = value));
            field.AddComponentParameter(11, "ValueExpression", (Expression<Func<string>>)(() => Url));
            field.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "flex flex-col gap-1.5");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "flex items-center gap-2");
        builder.OpenComponent<BbCheckbox>(6);
        builder.AddComponentParameter(7, "Id", "git-clone-subfolder");
        builder.AddComponentParameter(8, "Checked", _openSubfolder);
        builder.AddComponentParameter(9, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => _openSubfolder = value));
        builder.AddComponentParameter(10, "Disabled", _busy);
        builder.CloseComponent();
        builder.OpenComponent<BbLabel>(11);
        builder.AddComponentParameter(12, "For", "git-clone-subfolder");
        builder.AddComponentParameter(13, "Class", "text-xs font-normal");
        builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Open a subfolder as the project")));
        builder.CloseComponent();
        builder.CloseElement();

        // The subfolder field is only rendered while the box is ticked, but its value is kept when
        // the box is unticked.
        if (_openSubfolder)
        {
            builder.OpenComponent<BbField>(15);
            builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(field =>
            {
                field.OpenComponent<CodeInput>(0);
                field.AddComponentParameter(1, "UpdateTiming", UpdateTiming.Immediate);
                field.AddComponentParameter(2, "Placeholder", "tests/desktop_client");
                field.AddComponentParameter(3, "AriaLabel", "Subfolder");
                field.AddComponentParameter(4, "Disabled", _busy);
                field.AddComponentParameter(5, "Value", _subfolder);
                field.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _subfolder = value));
                field.AddComponentParameter(7, "ValueExpression", (Expression<Func<string>>)(() => _subfolder));
                field.CloseComponent();

                field.OpenComponent<BbFieldDescription>(8);
                field.AddComponentParameter(9, "ChildContent", (RenderFragment)(description => description.AddMarkupContent(0,
                    "Path inside the repository. The whole repository is still cloned into the folder you pick next.")));
                field.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void BuildReplacedUrlNotice(RenderTreeBuilder builder)
    {
        // Markup content is used only for these fixed strings. The replaced link itself goes in
        // through AddContent so that it is encoded as text.
        builder.AddMarkupContent(0,
            "<strong class=\"font-semibold\">The URL was replaced.</strong> Git can only ever clone a whole repository, and ");
        builder.OpenElement(1, "span");
        builder.AddAttribute(2, "class", "font-mono break-all");
        builder.AddContent(3, _replacedUrl);
        builder.CloseElement();
        builder.AddMarkupContent(4, " points at a page inside one — the field now holds the repository itself. ");
        if (_subfolderFromLink)
        {
            builder.AddMarkupContent(5, "The folder it pointed at is filled in below, so you still end up where you were looking. ");
        }
        builder.AddMarkupContent(6, "Press Clone to continue.");
    }

    private async Task CloneAsync()
    {
        var url = _url.Trim();
        // The busy check stops a second submit, from Enter in the form or from the footer, from
        // starting a clone while one is already running.
        if (url.Length == 0 || _busy)
        {
            return;
        }

        // Clone only ever takes whole repositories, so a link to a page inside one is
        // swapped for its clone URL and the team is asked to press Clone again.
        if (GitUrl.TryParseWebLink(url, out var cloneUrl, out var folderPath))
        {
            // Writing the backing field instead of Url keeps the replacement notice set just
            // below, because the Url setter would clear it at once.
            _url = cloneUrl;
            _error = null;
            _replacedUrl = url;
            // Only a non-empty folder path fills the subfolder field. A link to the repository
            // root leaves whatever subfolder was typed before.
            _subfolderFromLink = folderPath.Length > 0;
            if (_subfolderFromLink)
            {
                // The link named a folder inside the repository, so that folder is the one
                // opened as the project.
                _subfolder = folderPath;
                _openSubfolder = true;
            }
            // No clone starts on this press. The team sees the replacement notice and has to press
            // Clone again, and then the recovered URL takes the normal path.
            return;
        }

        // Without this, a pasted page fails straight back at the team with git's own wording.
        var problem = GitUrl.CloneUrlProblem(url);
        if (problem != null)
        {
            _error = problem;
            _replacedUrl = null;
            return;
        }

        _busy = true;
        // A cancel request left over from an earlier run would otherwise stop this clone as soon
        // as the service first polls the flag.
        _cancelRequested = false;
        _progress = "Choose a destination folder…";
        _error = null;
        _replacedUrl = null;
        try
        {
            // The repository has to live somewhere before any of it can arrive, so the
            // destination is picked first.
            var destinationParent = await FolderPicker.PickFolderAsync(
                "Choose where to clone the repository",
                Project.SuggestedInitialDirectory());
            // An empty path means the picker was dismissed; returning here still runs the finally
            // block, which clears the busy flag and the progress line set just above.
            if (string.IsNullOrEmpty(destinationParent))
            {
                return; // cancelled at the first step — nothing has happened, so nothing resets
            }

            // Clearing the picker prompt lets the spinner fall back to "Connecting…" until the
            // first progress line arrives.
            _progress = null;
            // A subfolder that was typed is ignored while the checkbox is off, so hiding the field
            // is enough to clone the whole repository.
            var subfolder = _openSubfolder ? _subfolder : null;

            // The clone service polls the cancel flag while it runs.
            var result = await GitCloneService.CloneAsync(
                url, destinationParent, subfolder, ReportProgress, () => _cancelRequested);

            // If opening the project throws, the clone has already finished on disk. The error is
            // still shown and the editor keeps its input.
            await Project.OpenAsync(result.ProjectRoot);

            // A distinct outcome rather than a failure: nothing went wrong with the clone, so
            // it reads as a warning, not an error.
            if (result.SubfolderMissing)
            {
                // This trims the field text for the message, because the value passed to the
                // service was not trimmed here.
                Toast.Warning($"Cloned {Path.GetFileName(result.CloneRoot)}, but it has no folder " +
                              $"'{_subfolder.Trim()}' — opened the repository instead.");
            }
            else
            {
                // The name comes from the project opened just above, so it can differ from the
                // repository folder name.
                Toast.Success($"Cloned {Project.Current?.Name}");
            }

            // Reset runs before OnCloned so that the editor is blank if the host shows it again.
            Reset();
            await OnCloned.InvokeAsync();
        }
        catch (OperationCanceledException)
        {
            // Cancelled on request; what was typed stays in place.
        }
        catch (GitOperationException e)
        {
            _error = e.Message;
            // Not reset on the way out: what was typed stays so the team can correct it.
        }
        catch (ProjectOperationException e)
        {
            // Like the git failure above, the input stays in place so it can be corrected.
            _error = e.Message;
        }
        finally
        {
            // Clearing the busy state here covers success, both failure paths and cancellation, so
            // the fields and the Clone button are always enabled again.
            _busy = false;
            _cancelRequested = false;
            _progress = null;
        }
    }

    /// <summary>
    /// Shows the latest progress line from the clone. The render is queued on the
    /// component's dispatcher without waiting for it, and a repeated line is skipped.
    /// </summary>
    private void ReportProgress(string message)
    {
        // Identical lines are skipped so that repeated reports do not queue a render each.
        if (message == _progress)
        {
            return;
        }

        _progress = message;
        // The call is not awaited. Progress may arrive from outside the renderer's context, so the
        // render is marshalled through InvokeAsync.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The footer's primary action. Errors are shown inside the editor itself, so none are
    /// handed back to the host.
    /// </summary>
    private async Task<IReadOnlyList<EditorError>> SaveAsync()
    {
        await CloneAsync();
        // An empty list tells the host that there is nothing to show, even when the clone failed,
        // because failures appear in the editor's own alert.
        return [];
    }

    /// <summary>
    /// The footer's Cancel. While nothing runs it clears the editor and closes it; during a
    /// clone it only asks the clone to stop.
    /// </summary>
    private Task HandleCancelAsync()
    {
        // While a clone runs, Cancel only sets the flag. The editor stays open until CloneAsync
        // unwinds and the finally block clears _busy.
        if (!_busy)
        {
            Reset();
            return OnClose.InvokeAsync();
        }

        // CancelText changes to "Cancelling…" on the next render, because it depends on both _busy
        // and this flag.
        _cancelRequested = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clears what was typed and any notice, back to a blank editor.
    /// </summary>
    private void Reset()
    {
        _url = string.Empty;
        _error = null;
        _replacedUrl = null;
        _openSubfolder = false;
        _subfolder = string.Empty;
        // Reset writes the fields directly, bypassing the Url setter, so every notice flag is
        // cleared here explicitly.
        _subfolderFromLink = false;
    }
}
