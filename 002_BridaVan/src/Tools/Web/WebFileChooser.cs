namespace BridaVan.Tools.Web;

/// <summary>
/// A file chooser a page opened — the native file-picker dialog surfaced as data.
/// </summary>
/// <param name="IsMultiple">Whether the input element takes more than one file.</param>
/// <param name="Accept">The input's "accept" attribute, or null.</param>
public sealed record WebFileChooser(bool IsMultiple, string Accept);
