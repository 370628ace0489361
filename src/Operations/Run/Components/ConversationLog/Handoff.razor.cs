using Microsoft.AspNetCore.Components;

namespace BridaVan.Operations.Run.Components.ConversationLog;

public partial class Handoff : ComponentBase
{
    [Parameter]
    [EditorRequired]
    public string Role { get; set; } = "";

    /// <summary>Relative handoff time appended after the role.</summary>
    [Parameter]
    public string? Since { get; set; }

    /// <summary>
    /// Uppercases only the first character, for example "tester" becomes "Tester". An empty role
    /// stays empty.
    /// </summary>
    private string Capitalized => !string.IsNullOrEmpty(Role)
        ? char.ToUpper(Role[0]) + Role[1..]
        : Role;
}
