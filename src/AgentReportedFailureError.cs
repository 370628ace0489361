namespace BridaVan;

/// <summary>
/// The agent called <c>exception_tool</c>: it reports that the run cannot go on (broken infrastructure), and the run
/// stops. The message is the text the agent gave.
/// </summary>
public sealed class AgentReportedFailureError(string message) : AutomationError(message);
