using System.Text.Json.Nodes;
using BridaVan.Models;
using BridaVan.Tools;

namespace BridaVan.Conversations;

/// <summary>
/// The per-conversation tool-change log: the declared tool set is mutable
/// between turns, so each change against what the last request carried is
/// recorded with the position in the history before which it took effect,
/// together with the set the conversation started with.
/// </summary>
internal sealed class ToolChanges
{
    private readonly List<ToolChange> _changes = [];
    /// <summary>
    /// Starts empty, so a Record before any Reset reports every tool as added.
    /// </summary>
    private IReadOnlyList<ToolDefinition> _current = Array.Empty<ToolDefinition>();

    /// <summary>The diff base the record starts from, for the model call's
    /// <c>first_tools</c>; empty until <see cref="Reset"/> sets it.</summary>
    public IReadOnlyList<ToolDefinition> First { get; private set; } = Array.Empty<ToolDefinition>();

    public IReadOnlyList<ToolChange> Changes => _changes;

    /// <summary>
    /// Re-bases the record to conversation start with <paramref name="tools"/>.
    /// </summary>
    public void Reset(IReadOnlyList<ToolDefinition> tools)
    {
        _changes.Clear();
        First = tools;
        _current = tools;
    }

    /// <summary>
    /// Diffs <paramref name="tools"/> (the set the next request carries)
    /// against the last-sent set and appends the change at position
    /// <paramref name="before"/>: removed names, added-or-revised
    /// definitions (same name, different description or schema). Then the
    /// set becomes last-sent. Returns whether anything changed.
    /// </summary>
    public bool Record(IReadOnlyList<ToolDefinition> tools, int before)
    {
        // Duplicate tool names make ToDictionary throw ArgumentException; names must be unique in
        // both sets.
        var now = tools.ToDictionary(tool => tool.Name, StringComparer.Ordinal);
        var removed = _current
            .Where(tool => !now.ContainsKey(tool.Name))
            .Select(tool => tool.Name)
            .ToList();
        var was = _current.ToDictionary(tool => tool.Name, StringComparer.Ordinal);
        // A revised tool appears only here, never among the removed names; a reorder with
        // identical definitions records nothing.
        var added = tools
            .Where(tool => !was.TryGetValue(tool.Name, out var prior) || !SameDefinition(prior, tool))
            .ToList();
        if (removed.Count == 0 && added.Count == 0)
        {
            return false;
        }

        _changes.Add(new ToolChange(before, removed, added));
        // Replaced only after a recorded change; an unchanged set leaves the previous list, which
        // matches by name, description and schema.
        _current = tools;
        return true;
    }

    /// <summary>
    /// Whether two definitions agree in description and schema.
    /// </summary>
    private static bool SameDefinition(ToolDefinition one, ToolDefinition other) =>
        one.Description == other.Description && JsonNode.DeepEquals(one.InputSchema, other.InputSchema);
}
