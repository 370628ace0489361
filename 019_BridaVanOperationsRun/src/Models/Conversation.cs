namespace BridaVan.Operations.Run.Models;

/// <summary>
/// Author of a message; System messages pair with SystemNoticeKind.
/// </summary>
public enum Role
{
    System,
    User,
    AgentSpeaker,
    AgentOS,
    TestFramework,
}

/// <summary>
/// Agent a new message is addressed to.
/// </summary>
public enum Speaker
{
    Executor,
    Recovery,
    Operator,
    System,
    Guide,
}

/// <summary>
/// Why a <see cref="Role.System"/> message exists.
/// </summary>
public enum SystemNoticeKind
{
    Error,
    Info,
}
