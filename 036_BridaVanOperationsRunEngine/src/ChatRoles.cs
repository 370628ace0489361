namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Role names are plain strings with mixed casing, so matching must use these exact values.
/// </summary>
public static class ChatRoles
{
  public const string User = "User";
  public const string AgentSpeaker = "AgentSpeaker";
  /// <summary>
  /// Lowercase roles mark structural entries rather than speakers.
  /// </summary>
  public const string Truncation = "truncation";
  public const string Phase = "phase";
  public const string PhaseEnd = "phase_end";
  public const string SystemPrompt = "system_prompt";
  public const string Error = "error";
  public const string Notice = "notice";
  public const string Guidance = "guidance";
}
