namespace BridaVan.Tools.Web;

/// <summary>
/// Type of a JS dialog raised by the page (alert/confirm/prompt/beforeunload).
/// </summary>
public enum WebDialogType
{
    /// <summary>
    /// Mirrors the JS dialog kinds that IPlaywrightDialog.Type reports.
    /// </summary>
    Alert,
    Confirm,
    Prompt,
    BeforeUnload,
}
