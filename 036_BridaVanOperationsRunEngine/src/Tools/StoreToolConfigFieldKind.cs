using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>
/// How a tool config property is validated and shown, so each tool declares it and the host
/// binders, the desktop app's form and the cloud's form honour it according to the tool's <c>uiDsl</c>.
/// </summary>
[JsonConverter(typeof(SnakeCaseSafeEnumConverter<StoreToolConfigFieldKind>))]
public enum StoreToolConfigFieldKind {
    /// <summary>Free text.</summary>
    Text,

    /// <summary>Free text, shown as a password (masked).</summary>
    Secret,

    /// <summary>An absolute path to a single file; its directory must exist. The app shows a file chooser.</summary>
    Path,

    /// <summary>Several absolute paths separated by <see cref="ToolPathValidation.Separator"/>, each file's directory must exist.</summary>
    PathList,

    /// <summary>
    /// Ordered <c>phase=path</c> lines naming the shell script to invoke per mission phase. The app
    /// shows checkboxes for the phases and a path picker per chosen phase; the sidecar targets only
    /// those phases (<see cref="ShellScriptEntries"/> is the one parser for both sides).
    /// </summary>
    ScriptList
}
