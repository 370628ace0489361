using BridaVan.Tools.Android;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Device descriptor for an Android run; a null Serial leaves device choice to the layer's default
/// target.
/// </summary>
public sealed record AndroidRunDevice(IAndroidAgentOs Layer, string? Serial = null)
    : RunDevice
{
}
