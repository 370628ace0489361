using BridaVan.Messages;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Operations.Run.Services;

namespace BridaVan.Operations.Run.Models;

/// <summary>
/// Who spoke a turn in a run.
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
/// How a row is presented in the log; this differs from Speaker.
/// </summary>
public enum Role
{
    /// <summary>A system notice.</summary>
    System,

    /// <summary>A request the operator made to the agent.</summary>
    User,

    /// <summary>Something the agent said.</summary>
    AgentSpeaker,

    /// <summary>The tool invocations beneath an agent row.</summary>
    AgentOS,

    /// <summary>A framework test report.</summary>
    TestFramework,
}
