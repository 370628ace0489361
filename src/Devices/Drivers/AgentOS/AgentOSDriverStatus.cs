using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;

namespace BridaVan.Devices.Drivers.AgentOS;

public sealed record AgentOSDriverStatus(
    bool IsConnected,
    AgentOSSession? AgentOSSession = null,
    bool RequiresUserSession = false,
    AcquiredUserSession? ActiveUserSession = null
)
    : IDriverStatus
{
    /// <summary>
    /// Ready needs a live connection and a session, plus a user session only when one is required.
    /// </summary>
    public bool IsReady => IsConnected && AgentOSSession is not null
                           && (!RequiresUserSession || ActiveUserSession is not null);
    /// <summary>
    /// A session that still exists without a connection reads as Detached, not as connecting.
    /// </summary>
    public AgentOSDriverPhase Phase => (IsConnected, AgentOSSession is not null) switch
    {
        (false, true) => AgentOSDriverPhase.Detached,
        (false, false) => AgentOSDriverPhase.ConnectingWire,
        (true, false) => AgentOSDriverPhase.OpeningSession,
        (true, true) when RequiresUserSession && ActiveUserSession is null => AgentOSDriverPhase.AcquiringUserSession,
        (true, true) => AgentOSDriverPhase.Ready
    };
}
