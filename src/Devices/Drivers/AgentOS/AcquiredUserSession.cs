namespace BridaVan.Devices.Drivers.AgentOS;

/// <summary>
/// The outcome of acquiring a Windows user session — the live session id, which the Control track
/// scopes its input to.
/// </summary>
/// <remarks>
/// <para>
/// Mode is observed truth, NEVER a credential: a linked-token host's
/// interactive session differs from its administrative one, so the console-session APIs are
/// unusable for it and answer wrong. Acquisition reads the lifecycle notification's
/// <c>for_linked_user</c> — the same fact AgentOS uses to refuse a second acquisition
/// (SessionSettings.cpp) — and input follows that session's desktops.
/// <see cref="VirtualDisplayId"/> is non-null exactly when
/// <see cref="Mode"/>.<c>Virtual</c> is active; the session is created once per device.
/// </para>
/// <para>
/// Agent-side twin: <c>com.bridavan.agent.windows.SessionService.AcquiredSession</c> (this is its
/// serializable projection — Username/WindowsSessionId/Mode/VirtualDisplayId).
/// </para>
/// </remarks>
/// <param name="Username">The acquired user's name.</param>
/// <param name="WindowsSessionId">The live session id.</param>
/// <param name="Mode">Direct (own session) or Linked (admin host's linked account).</param>
/// <param name="VirtualDisplayId">The virtual display id while active; <c>null</c> when Direct.</param>
public sealed record AcquiredUserSession(
    string Username,
    int WindowsSessionId,
    ISessionMode Mode,
    int? VirtualDisplayId = null
);
