using System.Collections;

namespace BridaVan.Shared;

/// <summary>A list handed out read-only: the caller sees the items but cannot change the list through it.</summary>
public sealed class ReadOnlyView<T>(IReadOnlyList<T> items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];

    public int Count => items.Count;

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
