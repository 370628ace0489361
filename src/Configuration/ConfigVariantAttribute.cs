namespace BridaVan.Configuration;

/// <summary>
/// Names the variant a record is among the records of its polymorphic section; the name is the
/// section's discriminator value (see <see cref="ConfigVariants"/>).
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ConfigVariantAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
