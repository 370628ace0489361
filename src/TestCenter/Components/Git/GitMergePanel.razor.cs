using BridaVan.TestCenter.Services.Git;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components.Git;

public partial class GitMergePanel : ComponentBase
{
    /// <summary>
    /// Each entry is shown as a file row; while any remain, Complete merge stays disabled, so an
    /// empty list is what enables it.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<string> Conflicts { get; set; } = null!;

    /// <summary>
    /// Disables every resolve, complete and abort button, so a second action can't start while one
    /// is running.
    /// </summary>
    [Parameter] public bool Busy { get; set; }

    /// <summary>Picks a side for one conflicted file: <c>true</c> keeps this project's version, <c>false</c> the
    /// remote's.</summary>
    [Parameter] public EventCallback<(string Path, bool Ours)> OnResolve { get; set; }

    [Parameter] public EventCallback<string> OnMarkResolved { get; set; }
    [Parameter] public EventCallback OnCompleteMerge { get; set; }
    [Parameter] public EventCallback OnAbortMerge { get; set; }
}
