using BridaVan.Operations.Run.Models;
using Microsoft.AspNetCore.Components;

namespace BridaVan.Operations.Run.Components.ConversationLog;

public partial class FlowChip : ComponentBase
{
    [Parameter]
    [EditorRequired]
    public FlowItem Flow { get; set; } = null!;

    /// <summary>
    /// Starts collapsed, and the state is per instance rather than a parameter.
    /// </summary>
    private bool _open;

    private void Toggle() => _open = !_open;
}
