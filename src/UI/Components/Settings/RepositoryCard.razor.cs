using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BridaVan.TestCenter.Services;
using BridaVan.TestCenter.Services.Git;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.UI.Components.Settings;

/// Everything about version control for the loaded project, on one card: turning git on (when it is off),
/// and whether run results go into the repository.
///
/// `agent_workspace/` holds each run's reports, screenshots and downloads - by far the biggest and the
/// fastest growing part of a project. Left out of the repository here, the folder simply stops being
/// watched, its already committed files staying until those are removed too. This card's children go
/// right after its own sections, and only once the project is a repository.
public class RepositoryCard : ComponentBase, IDisposable
{
    [Inject]
    private ToastService Toast { get; set; } = null!;

    [Inject]
    private ProjectManager Project { get; set; } = null!;

    /// Shown below the card's own sections once the project is a repository.
    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// The folder name is passed to GitIgnore and also shown in the notices and labels. A change
    /// here moves all of them together.
    /// </summary>
    private const string WorkspaceFolder = "agent_workspace";

    private bool _busy;
    /// `agent_workspace/` is listed in `.gitignore`; tracked because one click flips it, and the card
    /// would otherwise still offer the click that's already been made.
    private bool _resultsIgnored;

    private GitContext? Git => Project.Context?.Git;
    /// <summary>
    /// Never null: without a context this falls back to GitSnapshot.Unloaded, which the render code
    /// reads as not a repository.
    /// </summary>
    private GitSnapshot Snap => Git?.Snapshot ?? GitSnapshot.Unloaded;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals, so the renderer can match each call to the same
        // source position across renders. Keep each one unique and unchanged when editing; gaps
        // such as 11 or 30 are harmless.
        builder.OpenComponent<Section>(0);
        builder.AddComponentParameter(1, "Title", "Git");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)RenderGitState);
        builder.CloseComponent();

        // The results section and ChildContent only appear once the snapshot reports a repository.
        // Before that, only the Git section renders, whether it shows the prompt, the checking
        // notice or the Init button.
        if (!Snap.IsRepo) return;

        builder.OpenComponent<Section>(43);
        builder.AddComponentParameter(44, "Title", "Run results");
        builder.AddAttribute(45, "ChildContent", (RenderFragment)RenderResultsSetting);
        builder.CloseComponent();
        builder.AddContent(82, ChildContent);
    }

    private void RenderGitState(RenderTreeBuilder b)
    {
        // Checked before Loaded, so with no project or no git context the card shows the
        // open-a-project hint rather than "Checking the project…".
        if (Project.Current is not { } p || Git is null)
        {
            b.AddMarkupContent(3, "<p class=\"text-sm text-muted-foreground\">Open a project to set up version control for it.</p>");
            return;
        }
        if (!Snap.Loaded)
        {
            b.AddMarkupContent(4, "<p class=\"text-sm text-muted-foreground\">Checking the project…</p>");
            return;
        }
        if (Snap.IsRepo)
        {
            b.OpenElement(5, "div");
            b.AddAttribute(6, "class", "flex items-center gap-2 text-sm");
            b.OpenComponent<LucideIcon>(7);
            b.AddComponentParameter(8, "Name", "circle-check");
            b.AddComponentParameter(9, "Size", 15);
            b.AddComponentParameter(10, "Class", "text-primary shrink-0");
            b.CloseComponent();
            b.OpenElement(12, "span");
            b.AddContent(13, "Git is on for ");
            b.OpenElement(14, "span");
            b.AddAttribute(15, "class", "font-medium");
            b.AddContent(16, p.Name);
            b.CloseElement();
            b.AddContent(17, ", on branch ");
            b.OpenElement(18, "span");
            b.AddAttribute(19, "class", "font-mono text-xs");
            // The branch comes straight from the snapshot and is shown as it stands.
            b.AddContent(20, Snap.Branch);
            b.CloseElement();
            b.AddContent(21, ".");
            b.CloseElement();
            b.CloseElement();
            return;
        }

        b.OpenElement(22, "div");
        b.AddAttribute(23, "class", "flex items-center justify-between gap-4");
        b.OpenElement(24, "p");
        b.AddAttribute(25, "class", "text-sm text-muted-foreground");
        b.OpenElement(26, "span");
        b.AddAttribute(27, "class", "font-medium text-foreground");
        b.AddContent(28, p.Name);
        b.CloseElement();
        b.AddMarkupContent(29, " is not under version control yet. Turn git on to track every change, commit it and sync it with your team.");
        b.CloseElement();
        b.OpenComponent<BbButton>(31);
        b.AddComponentParameter(32, "Variant", ButtonVariant.Default);
        b.AddComponentParameter(33, "Size", ButtonSize.Small);
        b.AddComponentParameter(34, "Class", "shrink-0");
        b.AddComponentParameter(35, "Disabled", _busy);
        b.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, InitAsync));
        b.AddAttribute(37, "ChildContent", (RenderFragment)(label =>
        {
            label.OpenComponent<LucideIcon>(38);
            label.AddComponentParameter(39, "Name", "git-branch");
            label.AddComponentParameter(40, "Size", 13);
            label.AddComponentParameter(41, "Class", "mr-1.5");
            label.CloseComponent();
            label.AddMarkupContent(42, "Init git");
        }));
        b.CloseComponent();
        b.CloseElement();
    }

    private void RenderResultsSetting(RenderTreeBuilder b)
    {
        b.OpenElement(46, "div");
        b.AddAttribute(47, "class", "flex items-center justify-between gap-4");
        b.OpenElement(48, "div");
        b.AddAttribute(49, "class", "min-w-0");
        b.AddMarkupContent(50, "<div class=\"text-sm font-medium\">Keep run results out of git</div>");
        b.OpenElement(51, "p");
        b.AddAttribute(52, "class", "text-xs text-muted-foreground mt-0.5 leading-relaxed");
        b.OpenElement(53, "span");
        b.AddAttribute(54, "class", "font-mono");
        b.AddContent(55, WorkspaceFolder);
        b.AddContent(56, "/");
        b.CloseElement();
        b.AddMarkupContent(57, " holds every run's reports, screenshots and downloads. Ignoring it keeps your commits to the tests; the results stay on this computer. Results committed before stay in git until you remove them there.");
        b.CloseElement();
        b.CloseElement();

        if (_resultsIgnored)
        {
            b.OpenElement(58, "div");
            b.AddAttribute(59, "class", "shrink-0 flex items-center gap-3");
            b.OpenElement(60, "span");
            b.AddAttribute(61, "class", "inline-flex items-center gap-1.5 text-xs font-medium text-primary");
            b.OpenComponent<LucideIcon>(62);
            b.AddComponentParameter(63, "Name", "check");
            b.AddComponentParameter(64, "Size", 13);
            b.CloseComponent();
            b.AddMarkupContent(65, "In .gitignore");
            b.CloseElement();
            b.OpenComponent<BbButton>(67);
            b.AddComponentParameter(68, "Variant", ButtonVariant.Outline);
            b.AddComponentParameter(69, "Size", ButtonSize.Small);
            b.AddComponentParameter(70, "Disabled", _busy);
            b.AddComponentParameter(71, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, UnignoreResultsAsync));
            b.AddAttribute(72, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(73, "Remove")));
            b.CloseComponent();
            b.CloseElement();
        }
        else
        {
            b.OpenComponent<BbButton>(74);
            b.AddComponentParameter(75, "Variant", ButtonVariant.Outline);
            b.AddComponentParameter(76, "Size", ButtonSize.Small);
            b.AddComponentParameter(77, "Class", "shrink-0");
            b.AddComponentParameter(78, "Disabled", _busy);
            b.AddComponentParameter(79, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, IgnoreResultsAsync));
            b.AddAttribute(80, "ChildContent", (RenderFragment)(label => label.AddMarkupContent(81, "Add to .gitignore")));
            b.CloseComponent();
        }
        b.CloseElement();
    }

    protected override void OnInitialized()
    {
        Project.Changed += OnChanged;
        ReadIgnored();
    }

    /// <summary>
    /// Unsubscribing here keeps ProjectManager from calling into a component that has already been
    /// removed.
    /// </summary>
    public void Dispose() => Project.Changed -= OnChanged;

    /// <summary>
    /// Changed may be raised off the renderer's context. InvokeAsync moves the re-read and
    /// re-render back onto it, so `.gitignore` edits made elsewhere, or a switch to another
    /// project, reach the card.
    /// </summary>
    private void OnChanged() => InvokeAsync(() =>
    {
        ReadIgnored();
        StateHasChanged();
    });

    /// `.gitignore` is the whole truth here: whoever last edited it wins.
    private void ReadIgnored()
    {
        // With no open project this reads as false. A read failure the boundary tolerates also
        // becomes false, so the card then offers "Add to .gitignore" instead of failing the
        // render.
        try { _resultsIgnored = Project.Current is { } p && GitIgnore.Lists(p.FullPath, WorkspaceFolder); }
        catch (Exception ex) when (Boundary.Tolerates(ex)) { _resultsIgnored = false; }
    }

    private async Task IgnoreResultsAsync()
    {
        // The _busy check stops a second click from starting another write while one is still
        // awaited. The buttons also render disabled from the same flag.
        if (Project.Current is not { } p || _busy) return;
        // Set before the first await, so the render triggered by the click already shows the
        // buttons disabled.
        _busy = true;
        try
        {
            await GitIgnore.AddAsync(p.FullPath, WorkspaceFolder);
            // The flag flips only after the write has finished. On a tolerated failure it keeps
            // its old value and the same button stays offered.
            _resultsIgnored = true;
            Toast.Success($"{WorkspaceFolder}/ added to .gitignore");
        }
        catch (Exception ex) when (Boundary.Tolerates(ex)) { Toast.Error(ex.Message, "Couldn't update .gitignore"); }
        finally { _busy = false; }
    }

    private async Task UnignoreResultsAsync()
    {
        if (Project.Current is not { } p || _busy) return;
        _busy = true;
        try
        {
            // Mirrors IgnoreResultsAsync. Only the `.gitignore` entry changes; files already
            // committed under the folder stay in git.
            await GitIgnore.RemoveAsync(p.FullPath, WorkspaceFolder);
            _resultsIgnored = false;
            Toast.Success($"{WorkspaceFolder}/ removed from .gitignore");
        }
        catch (Exception ex) when (Boundary.Tolerates(ex)) { Toast.Error(ex.Message, "Couldn't update .gitignore"); }
        finally { _busy = false; }
    }

    private async Task InitAsync()
    {
        // With no project context there is nothing to initialize, so the click does nothing.
        if (Git is not { } g || _busy) return;
        _busy = true;
        try
        {
            // The card does not set IsRepo itself. The Git section switches to the branch line
            // once the snapshot reports a repository.
            await g.InitAsync();
            Toast.Success("Repository initialized");
        }
        catch (GitOperationException ex)
        {
            Toast.Error(ex.Message, "Git");
        }
        finally
        {
            _busy = false;
        }
    }
}
