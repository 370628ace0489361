namespace BridaVan.Devices.Profiles;

/// <summary>
/// The profile ids of one devices.json while its legacy composites are expanded: every id in the
/// file (taken), and the ids of its plain leaves (which an expanded half may already be).
/// </summary>
internal sealed class ProfileIds(IEnumerable<string> all, IEnumerable<string> leaves)
{
    private readonly HashSet<string> _taken = new(all, StringComparer.Ordinal);
    private readonly HashSet<string> _leaves = new(leaves, StringComparer.Ordinal);

    /// <summary>True when <paramref name="id"/> names a plain (non-composite) profile of the file.</summary>
    public bool IsLeaf(string id) => _leaves.Contains(id);

    /// <summary>Takes <paramref name="preferred"/>, or the first free <c>preferred-2</c>, <c>-3</c>… when it is taken.</summary>
    public string Claim(string preferred)
    {
        var id = preferred;
        for (var n = 2; !_taken.Add(id); n++)
            id = $"{preferred}-{n}";
        return id;
    }
}
