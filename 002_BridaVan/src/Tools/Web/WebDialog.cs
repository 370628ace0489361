namespace BridaVan.Tools.Web;

/// <summary>
/// A JavaScript dialog the page has open and is waiting on.
/// </summary>
/// <param name="Type">What kind of dialog is open.</param>
/// <param name="Message">
/// The message the dialog shows.
/// </param>
/// <param name="DefaultValue">
/// The pre-filled value of a prompt's text field, or
/// null for the other types.
/// </param>
public sealed record WebDialog(
    WebDialogType Type,
    string Message,
    string DefaultValue);
