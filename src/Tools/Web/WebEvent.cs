namespace BridaVan.Tools.Web;

/// <summary>
/// A dialog a page opened.
/// </summary>
public sealed record WebDialog(WebDialogType Type, string Message, string? DefaultValue);

/// <summary>
/// A file input a page opened.
/// </summary>
public sealed record WebFileChooser(bool IsMultiple, string? Accept);

/// <summary>
/// Rendering size of a page, set independently of the browser window size.
/// </summary>
public sealed record WebViewportSize(int Width, int Height);
