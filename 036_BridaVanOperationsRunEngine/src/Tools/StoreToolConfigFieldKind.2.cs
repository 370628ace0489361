namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>
/// How a tool config property is rendered by the worker client (B-03). The server declares
/// this per property; the client maps it to a widget. Kept as a closed set so the UI is the
/// same for every tool: v1 uses no pressed/down property, only Toggle (the server resolves a
/// toggle's current state). DangerToggle requires running the press with the acknowledge-close
/// flag (B-12). Multiline is a multi-line text area. Secret toggles a concealed, write-only
/// entry; the current value is shown as a masked '*' placeholder and cleared on submit. Path is
/// a single filesystem path (file or directory) picked with a native folder-browser dialog.
/// PathList is exactly the same, but allows any number of such picks. ScriptList picks a set of
/// .kts script files (including from chosen files and folders, under a native file browser with
/// a filter). AccountPicker presents stored accounts for one chosen tool and persists exactly
/// one account_id for the required tool, without secret material.
/// </summary>
public enum StoreToolConfigFieldKind
{
    /// <summary>
    /// Text is first, so it has the value zero and is what an unset or default-initialized field
    /// kind becomes.
    /// </summary>
    Text,
    /// <summary>
    /// Members take implicit values by position, so inserting or reordering one renumbers every
    /// later member wherever a kind is kept as a number.
    /// </summary>
    Multiline,
    Secret,
    Toggle,
    /// <summary>
    /// DangerToggle is a separate member rather than a flag on Toggle, so the closed set alone
    /// tells the client to demand the acknowledge-close flag.
    /// </summary>
    DangerToggle,

    /// <summary>
    /// A list of checkable items whose order matters (e.g. ordering message statements). The
    /// chosen order is what the worker receives; a value never carries the incompatible
    /// identity/entities mode pair.
    /// </summary>
    StatementList,

    /// <summary>
    /// A single filesystem path (file or directory) picked with the client's native folder
    /// browser. The chosen path is stored as text and handed to the operation as a plain path.
    /// </summary>
    Path,

    /// <summary>
    /// A set of filesystem paths (files and/or directories) picked with the client's native
    /// folder browser; any number of entries may be added and removed one at a time. The chosen
    /// set is stored as newline-joined text and handed to the operation split back into a list.
    /// </summary>
    PathList,

    /// <summary>
    /// A set of script paths (.kts files), picked in one dialog from a native file browser so
    /// individual scripts and whole folders of scripts can be included (folders are recursively
    /// expanded to the scripts they contain). The chosen set is stored as newline-joined text
    /// and handed to the operation split back into a list, in listed order.
    /// </summary>
    ScriptList,

    /// <summary>
    /// A single saved-account picker. The client shows stored accounts for the owning tool,
    /// never old secret values, and records one account_id. This exists for the bundled 2FA
    /// tool, which takes exactly one TOTP seed account.
    /// </summary>
    AccountPicker
}
