using BridaVan.Tools.Ios;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Device descriptor for an iOS run; records give value equality, so equal layers compare equal.
/// </summary>
public sealed record IosRunDevice(IIosAgentOs Layer)
    : RunDevice
{
}
