using System;
using System.Text.Json.Serialization;

namespace BridaVan.Devices.Declarations.Specs;

/// <summary>
/// What every spec shares: which family it belongs to. The family is a trust boundary — the agent's
/// surface refuses, at the type level, any spec that is not a <see cref="ClientSpec"/>.
///
/// Concrete specs are records (`public sealed record XSpec(...) : ClientSpec(...)`): the catalog reads
/// each one's constructor parameters to know its DTO, and the editor renders what the catalog reads.
/// A spec is plain data crossing a process boundary — no methods, no behaviour.
/// </summary>
public abstract record Spec
{
    /// <summary>
    /// The family is fixed at construction and has no setter, so a with-clone keeps it.
    /// </summary>
    protected Spec(SpecFamily family)
    {
        Family = family;
    }

    /// <summary>
    /// Left off the wire: the family follows from the type the discriminator resolves to, so
    /// sending it would only repeat that.
    /// </summary>
    [JsonIgnore]
    public SpecFamily Family { get; }
}

/// <summary>A spec's kind discriminator — the <c>kind</c> it travels under on the wire.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class SpecKindAttribute : Attribute
{
    /// <summary>
    /// The kind is stored as given; uniqueness within a family is checked by SpecCatalog when a
    /// type is added.
    /// </summary>
    public SpecKindAttribute(string kind) => Kind = kind;

    /// <summary>The discriminator value: <c>display</c>, <c>create_action</c>, <c>common</c>…</summary>
    public string Kind { get; }
}

/// <summary>
/// Marks a record property that <see cref="SpecDiff"/> skips — data riding on the spec that is not part
/// of what the user declares, so its absence downstream is not a changed fact (an echo of the resolved
/// port, for one).
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SpecDiffIgnoreAttribute : Attribute;
