using Microsoft.AspNetCore.Components;

namespace BridaVan.TestCenter.Components;

public partial class CrossPlatformBadge
{
    /// <summary>Noun used in the tooltip, e.g. <c>test</c> or <c>test plan</c>.</summary>
    [Parameter] public string Subject { get; set; } = "test";
}
