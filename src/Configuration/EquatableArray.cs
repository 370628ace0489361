using System.Collections;

namespace BridaVan.Configuration;

/// <summary>A read-only list compared by its items, so records holding one compare by value.</summary>
public readonly struct EquatableArray<T>(T[] items) : IReadOnlyList<T>, IEquatable<EquatableArray<T>>
{
    private readonly T[] _items = items ?? [];

    /// <summary>
    /// default(EquatableArray&lt;T&gt;) skips the constructor and leaves _items null, so every
    /// member reads through this and a default value acts as an empty array.
    /// </summary>
    private T[] Items => _items ?? [];

    public T this[int index] => Items[index];

    public int Count => Items.Length;

    /// <summary>
    /// Items are compared in order with the default comparer, so a default value and an empty array
    /// are equal.
    /// </summary>
    public bool Equals(EquatableArray<T> other) => Items.AsSpan().SequenceEqual(other.Items, EqualityComparer<T>.Default);

    public override bool Equals(object? obj) => obj is EquatableArray<T> other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        // The hash takes items in the same order Equals compares them, so equal arrays hash alike.
        foreach (var item in Items) hash.Add(item);
        return hash.ToHashCode();
    }

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public static bool operator ==(EquatableArray<T> left, EquatableArray<T> right) => left.Equals(right);

    public static bool operator !=(EquatableArray<T> left, EquatableArray<T> right) => !left.Equals(right);
}
