namespace BridaVan.Tools.Web;

/// <summary>
/// A download failed or was canceled before it could be completed.
/// </summary>
public sealed class DownloadException(string message) : AgentOsException(message);
