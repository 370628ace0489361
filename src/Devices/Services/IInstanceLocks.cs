using BridaVan.Devices.Declarations;
using static BridaVan.Devices.Declarations.DeviceRef;

namespace BridaVan.Devices.Services;

/// <summary>
/// Claims on instances — a record of what this program took, not the instance
/// itself.
/// </summary>
public interface IInstanceLocks
{
    /// <summary>
    /// The returned handle holds the claim; disposing it lets the claim go.
    /// </summary>
    IDisposable TryAcquire(InstanceRef instance);
}
