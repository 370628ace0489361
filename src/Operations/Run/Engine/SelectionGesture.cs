namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// A change to what the plan selection holds, as the surface delivered it.
///
/// <para>
/// <paramref name="Entry" /> is the canonical key of the entry the gesture is about: a file, or
/// a folder ending in <c>/</c>. Reporting a key rather than a position is what lets the surface
/// interpret without rendering the tree, and keeps every entry reachable: a folder's own row,
/// which no child row can ever stand for.
/// </para>
///
/// <para>
/// What happened is <see cref="Modifier" />:
/// <list type="bullet">
/// <item>none: the entry on its own is toggled;</item>
/// <item>range: the run between it and the anchor handed over alongside the gesture is set.</item>
/// </list>
/// </para>
/// </summary>
public sealed record SelectionGesture(string Entry, SelectionModifier Modifier = SelectionModifier.None);
