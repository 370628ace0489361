using BridaVan.TestCenter.Components.Git;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using BridaVan.TestCenter.Services.Forge;
using BridaVan.TestCenter.Services.Git;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using BlazorBlueprint.Primitives;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// The composer toolbar's source-control chip — branch, working-tree state
/// and the commit / sync popover. It reads the project context's
/// <see cref="GitContext"/> and executes each operation through it,
/// surfacing failures as toasts.
///
/// <para>
/// All git operations share one busy gate, so they never interleave.
/// </para>
/// </summary>
public class GitChip : ComponentBase, IDisposable
{
    [Inject]
    private ProjectManager Project { get; set; } = null!;

    [Inject]
    private BlazorBlueprint.Components.ToastService Toast { get; set; } = null!;

    [Inject]
    private ICommitMessageGenerator CommitMessages { get; set; } = null!;

    [Inject]
    private GitCommitDrafts Drafts { get; set; } = null!;

    private bool _open;

    /// <summary>
    /// Label of the git operation in flight (committing / syncing), or
    /// <see langword="null"/> when idle. Doubles as the busy gate.
    /// </summary>
    private string? _busy;

    private GitContext? Git => Project.Context?.Git;

    private GitSnapshot Snap => Git?.Snapshot ?? GitSnapshot.Unloaded;

    private bool HasConflicts => Snap.Conflicts.Count > 0;

    /// <summary>
    /// Why syncing is blocked, or <see langword="null"/> when it is allowed.
    /// Conflicts first — they are the actionable blocker — then uncommitted work.
    /// </summary>
    private string? SyncBlockedReason
    {
        get
        {
            if (HasConflicts)
            {
                return "Resolve the merge conflicts first";
            }

            // Untracked files alone do not block sync; any tracked change, staged or not, does.
            if (Snap.Files.Any(f => f.Value != GitFileState.Untracked))
            {
                return "Commit your changes first";
            }

            return null;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing renders until a project is open and its git snapshot has loaded, so the chip
        // never flashes an init button or placeholder branch while status is still being read.
        if (Project.Current is null || Git is null || !Snap.Loaded)
        {
            return;
        }

        // Taken once per render so every child sees the same busy state; the gate itself is
        // re-checked in RunAsync, because a disabled button can still be raced by an already
        // queued click.
        var busy = _busy is not null;

        // Outside a repository the popover is replaced by a single init button, and this branch
        // returns before any popover sequence numbers are emitted.
        if (!Snap.IsRepo)
        {
            builder.OpenComponent<BbButton>(0);
            builder.AddComponentParameter(1, "Variant", ButtonVariant.Ghost);
            builder.AddComponentParameter(2, "Class", "h-7 px-2.5 gap-1.5 text-xs font-medium text-muted-foreground");
            builder.AddComponentParameter(3, "Disabled", busy);
            builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, InitAsync));
            builder.AddComponentParameter(5, "title", "Initialize a git repository in this project folder");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<LucideIcon>(7);
                content.AddComponentParameter(8, "Name", "git-branch");
                content.AddComponentParameter(9, "Size", 13);
                content.CloseComponent();
                content.AddMarkupContent(10, " ");
                content.AddMarkupContent(11, "<span>Init git</span>");
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<BbPopover>(12);
        // Passed as a nullable bool because the popover's Open parameter takes one; a plain bool
        // would not match the parameter type.
        builder.AddComponentParameter(13, "Open", (bool?)_open);
        builder.AddComponentParameter(14, "OpenChanged", EventCallback.Factory.Create<bool>(this, (bool v) => { _open = v; }));
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(popover =>
        {
            popover.OpenComponent<BbPopoverTrigger>(16);
            popover.AddAttribute(17, "ChildContent", (RenderFragment)(trigger =>
            {
                trigger.OpenComponent<BbButton>(18);
                trigger.AddComponentParameter(19, "Variant", ButtonVariant.Outline);
                trigger.AddComponentParameter(20, "Class", "h-7 px-2.5 gap-1.5 text-xs font-medium max-w-[240px] " + (_open ? "ring-2 ring-ring/30" : ""));
                trigger.AddComponentParameter(21, "title", "Source control");
                trigger.AddAttribute(22, "ChildContent", (RenderFragment)(chip =>
                {
                    chip.OpenComponent<LucideIcon>(23);
                    chip.AddComponentParameter(24, "Name", "git-branch");
                    chip.AddComponentParameter(25, "Size", 13);
                    chip.AddComponentParameter(26, "Class", HasConflicts ? "text-destructive" : "");
                    chip.CloseComponent();
                    chip.AddMarkupContent(27, " ");
                    chip.OpenElement(28, "span");
                    chip.AddAttribute(29, "class", "overflow-hidden text-ellipsis whitespace-nowrap");
                    chip.AddContent(30, Snap.Branch);
                    // With conflicts the change marker is replaced by the red "!" below rather
                    // than shown next to it.
                    chip.AddContent(31, HasConflicts ? "" : Snap.ChangeMarker);
                    chip.CloseElement();

                    if (HasConflicts)
                    {
                        chip.AddMarkupContent(32, "<span class=\"text-destructive font-semibold shrink-0\">!</span>");
                    }

                    if (Snap.Ahead > 0 || Snap.Behind > 0)
                    {
                        chip.OpenElement(33, "span");
                        chip.AddAttribute(34, "class", "text-xs text-muted-foreground shrink-0");
                        // Behind is written before ahead, e.g. 2 behind and 3 ahead renders
                        // "2↓3↑".
                        chip.AddContent(35, Snap.Behind > 0 ? $"{Snap.Behind}↓" : "");
                        chip.AddContent(36, Snap.Ahead > 0 ? $"{Snap.Ahead}↑" : "");
                        chip.CloseElement();
                    }
                }));
                trigger.CloseComponent();
            }));
            popover.CloseComponent();
            popover.AddMarkupContent(37, " ");

            popover.OpenComponent<BbPopoverContent>(38);
            popover.AddComponentParameter(39, "Side", PopoverSide.Bottom);
            popover.AddComponentParameter(40, "Align", PopoverAlign.Start);
            popover.AddComponentParameter(41, "Offset", 6);
            popover.AddComponentParameter(42, "Class", "w-[400px] max-w-[calc(100vw-32px)] p-0");
            popover.AddAttribute(43, "ChildContent", (RenderFragment)(panel =>
            {
                // A merge in progress with no conflicts left still shows this panel, so the user
                // can complete or abort it.
                if (Snap.MergeInProgress || HasConflicts)
                {
                    panel.OpenComponent<GitMergePanel>(44);
                    panel.AddComponentParameter(45, "Conflicts", Snap.Conflicts);
                    panel.AddComponentParameter(46, "Busy", busy);
                    panel.AddComponentParameter(47, "OnResolve", EventCallback.Factory.Create<(string, bool)>(this, r => ResolveAsync(r.Item1, r.Item2)));
                    panel.AddComponentParameter(48, "OnMarkResolved", EventCallback.Factory.Create<string>(this, MarkResolvedAsync));
                    panel.AddComponentParameter(49, "OnCompleteMerge", EventCallback.Factory.Create(this, CompleteMergeAsync));
                    panel.AddComponentParameter(50, "OnAbortMerge", EventCallback.Factory.Create(this, AbortMergeAsync));
                    panel.CloseComponent();
                }

                panel.OpenComponent<GitChangesList>(51);
                panel.AddComponentParameter(52, "Files", Snap.Files);
                panel.CloseComponent();

                // The commit form is hidden during a merge, leaving completion or abort as the
                // only way to conclude it.
                if (!Snap.MergeInProgress && !HasConflicts)
                {
                    panel.OpenComponent<GitCommitForm>(53);
                    panel.AddComponentParameter(54, "Busy", busy);
                    panel.AddComponentParameter(55, "BusyLabel", _busy);
                    panel.AddComponentParameter(56, "ChangeCount", Snap.Files.Count);
                    // Drafts are keyed by the project's full path, so switching projects keeps
                    // each project's half-written message apart.
                    panel.AddComponentParameter(57, "Draft", Drafts.For(((Node)Project.Current!).FullPath));
                    panel.AddComponentParameter(58, "TryCommit", (Func<string, Task<bool>>)TryCommitAsync);
                    panel.AddComponentParameter(59, "Suggest", (Func<CancellationToken, Task<string?>>)SuggestMessageAsync);
                    panel.CloseComponent();
                }

                panel.OpenComponent<GitSyncRow>(60);
                panel.AddComponentParameter(61, "Snapshot", Snap);
                panel.AddComponentParameter(62, "Busy", busy);
                panel.AddComponentParameter(63, "BlockedReason", SyncBlockedReason);
                panel.AddComponentParameter(64, "OnSync", EventCallback.Factory.Create(this, SyncAsync));
                panel.CloseComponent();
            }));
            popover.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Project changes can arrive off the render thread, hence InvokeAsync; Dispose removes the
    /// handler so a disposed chip is not kept alive or re-rendered.
    /// </summary>
    protected override void OnInitialized() => Project.Changed += OnChanged;

    private void OnChanged() => InvokeAsync(StateHasChanged);

    private Task InitAsync() => RunAsync("Initializing", async git =>
    {
        await git.InitAsync();
        Toast.Success("Repository initialized");
    });

    /// <summary>
    /// Commits everything and reports whether it committed.
    /// </summary>
    private async Task<bool> TryCommitAsync(string message)
    {
        // Stays false when the gate is held or the commit throws, letting the form keep the
        // message for another try.
        var committed = false;
        await RunAsync("Committing", async git =>
        {
            await git.CommitAllAsync(message);
            committed = true;
            Toast.Success("Changes committed");
        });
        return committed;
    }

    /// <summary>
    /// Drafts a commit message for the current working-tree changes. Null when
    /// there is no repository; failures are reported as toasts.
    /// </summary>
    private Task<string?> SuggestMessageAsync(CancellationToken cancellationToken)
    {
        // Captured once so the changes read and the suggestion both use the same context even if
        // the project switches mid-call.
        var git = Git;
        if (git is null)
        {
            return Task.FromResult<string?>(null);
        }

        return CommitSuggestionCall.RunAsync(
            async ct => await CommitMessages.SuggestAsync(await git.ReadChangesAsync(), ct),
            cancellationToken,
            showError: (message, title) => Toast.Error(message, title));
    }

    private Task SyncAsync() => RunAsync("Syncing", async git =>
    {
        var result = await git.SyncAsync();
        Toast.Info(result, "Sync");
    });

    private Task ResolveAsync(string repoRelativePath, bool keepOurs) =>
        RunAsync("Resolving", git => git.ResolveConflictAsync(repoRelativePath, keepOurs));

    private Task MarkResolvedAsync(string repoRelativePath) =>
        RunAsync("Resolving", git => git.MarkResolvedAsync(repoRelativePath));

    private Task CompleteMergeAsync() => RunAsync("Merging", async git =>
    {
        await git.CompleteMergeAsync();
        Toast.Success("Merge completed");
    });

    private Task AbortMergeAsync() => RunAsync("Aborting", async git =>
    {
        await git.AbortMergeAsync();
        Toast.Info("Merge aborted — back to the pre-merge state");
    });

    /// <summary>
    /// Runs a git operation under the shared busy gate, toasting operation
    /// failures (their message is already user-oriented).
    /// </summary>
    private async Task RunAsync(string label, Func<GitContext, Task> op)
    {
        var git = Git;
        // Returning quietly while busy means a second operation is dropped, not queued, so git
        // operations never overlap.
        if (git is null || _busy is not null)
        {
            return;
        }

        _busy = label;
        try
        {
            // Only GitOperationException is caught; any other exception propagates after the gate
            // is released.
            await op(git);
        }
        catch (GitOperationException ex)
        {
            Toast.Error(ex.Message, "Git");
        }
        finally
        {
            // Cleared in finally so a failed operation cannot leave the chip stuck busy; the
            // re-render then shows the refreshed state.
            _busy = null;
            StateHasChanged();
        }
    }

    public void Dispose() => Project.Changed -= OnChanged;
}
