namespace BridaVan.TestCenter.Components.Editor;

/// <summary>What a slash-menu item inserts: a procedure call, a secret reference or a tool name.</summary>
public enum SlashKind
{
    Procedure,
    Secret,
    Tool,
}
