using System.Collections.Generic;

namespace BridaVan.Extending;

/// <summary>One user-facing line from discovery; the host chooses how to show or log it.</summary>
public sealed record ExtendingNotice(string Text, bool IsError);

/// <summary>
/// Collects log and error lines during custom tool discovery.
/// The host decides whether to log them, show them or forward them elsewhere.
/// </summary>
public sealed class ExtendingNotices
{
    /// <summary>
    /// Keeps notices in the order they were added. Items returns this same list, not a copy, so
    /// anything added later also shows up through a reference taken earlier.
    /// </summary>
    private readonly List<ExtendingNotice> _items = new();

    /// <summary>All notices recorded so far, in order.</summary>
    public IReadOnlyList<ExtendingNotice> Items => _items;

    /// <summary>Adds a non-error line for optional display or logging.</summary>
    public void AddNotice(string text) => _items.Add(new(text, false));

    /// <summary>Adds a line marked as an error through <see cref="ExtendingNotice.IsError"/>.</summary>
    public void AddError(string text) => _items.Add(new(text, true));
}
