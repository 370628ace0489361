namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Why a run stopped; only Completed means the run reached its end normally.
/// </summary>
public enum RunEnd
{
  Completed,
  Canceled,
  McpUnreachable,
  AgentFailed,
  DeviceFailed,
  AfterOpenFailed,
  RunFailed,
  CredentialsRejected
}
