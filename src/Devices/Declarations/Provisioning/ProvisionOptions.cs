namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>The options a provisioner discovered on this machine, one group per spec property.</summary>
public sealed record ProvisionOptions(IReadOnlyList<OptionGroup> Groups)
{
    /// <summary>No options.</summary>
    public static ProvisionOptions Empty { get; } = new([]);
}

/// <summary>One spec property's choices.</summary>
/// <param name="Key">The spec property the group sets.</param>
/// <param name="Label">The label the UI shows.</param>
/// <param name="Kind">The control the UI renders.</param>
/// <param name="Choices">The values to pick from (empty for free input).</param>
/// <param name="Default">The preselected value, if any.</param>
/// <param name="Required">Whether a value must be given.</param>
public sealed record OptionGroup(
    string Key,
    string Label,
    OptionKind Kind,
    IReadOnlyList<OptionValue> Choices,
    string? Default = null,
    bool Required = true);

/// <summary>One choice of an <see cref="OptionGroup"/>.</summary>
/// <param name="Value">The stored value.</param>
/// <param name="Label">The label the UI shows.</param>
/// <param name="Offline">True when picking it needs no download (already installed or served remotely).</param>
public sealed record OptionValue(string Value, string Label, bool Offline = false);
