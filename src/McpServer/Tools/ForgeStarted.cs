namespace BridaVan.McpServer.Tools;

/// <summary>
/// A Forge start_forge began: the session id get_forge, answer_forge, save_forge_result and discard_forge take.
/// </summary>
public sealed record ForgeStarted(
    string SessionId);
