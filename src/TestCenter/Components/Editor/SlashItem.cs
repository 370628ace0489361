namespace BridaVan.TestCenter.Components.Editor;

/// <summary>One entry in the <c>/</c> slash menu's catalog: a call that can be inserted into a procedure — a procedure, a tool or custom tool, or a known secret. The catalog is resolved per occurrence (<see cref="SlashCatalogResolver"/>), so a name that no longer exists doesn't stay in the menu.</summary>
public sealed record SlashItem(SlashKind Kind, string Label, string Icon, string Insert, string? Note = null);
