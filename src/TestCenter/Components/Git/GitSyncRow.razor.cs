using BridaVan.TestCenter.Services.Git;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components.Git;

public partial class GitSyncRow : ComponentBase
{
    /// <summary>
    /// HasRemote decides whether the counts and Sync button show at all; Behind and Ahead are only
    /// read when it is true.
    /// </summary>
    [Parameter, EditorRequired] public GitSnapshot Snapshot { get; set; } = null!;

    [Parameter] public bool Busy { get; set; }

    /// <summary>Why syncing isn't possible right now; <c>null</c> means it's available.</summary>
    [Parameter] public string? BlockedReason { get; set; }

    /// <summary>
    /// Only fires when not Busy and BlockedReason is null.
    /// </summary>
    [Parameter] public EventCallback OnSync { get; set; }
}
