using System.Linq;

namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>
/// Extension helpers over <see cref="IInstance"/>.
/// </summary>
public static class InstanceExtensions
{
    /// <summary>
    /// True while another command owns the instance — an SDK core that worked its queue
    /// must abstain from starting one until the work finishes, since concurrent lifecycle
    /// commands to a worker fail late and expensively.
    /// </summary>
    public static bool IsBusy(this IInstance instance) => instance.CurrentOperation is not null;
}
