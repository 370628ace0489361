namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>
/// A path a file tool may not use: outside the folders its settings allow, or none allowed at all. The message is
/// written for the agent and names the allowed folders.
/// </summary>
public sealed class FileAccessException(string message) : Exception(message);
