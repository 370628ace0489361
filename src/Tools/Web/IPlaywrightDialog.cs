namespace BridaVan.Tools.Web;

/// <summary>
/// Abstracts a JS dialog (alert/confirm/prompt) raised by the page.
/// </summary>
internal interface IPlaywrightDialog
{
    /// <summary>
    /// Dialog kind as a raw string, for mapping onto WebDialogType.
    /// </summary>
    string Type { get; }
    string Message { get; }
    string DefaultValue { get; }
    /// <summary>
    /// promptText may be null, accepting without supplying any text.
    /// </summary>
    Task AcceptAsync(string? promptText);
    Task DismissAsync();
}
