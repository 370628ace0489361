namespace BridaVan.Tools.Web;

/// <summary>
/// The size of the browser's viewport.
/// </summary>
/// <param name="Width">Surface width in pixels.</param>
/// <param name="Height">Surface height in pixels.</param>
public sealed record WebViewportSize(int Width, int Height);
