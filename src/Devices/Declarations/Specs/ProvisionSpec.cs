using BridaVan.Devices.Declarations.Provisioning;

using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaVan.Devices.Declarations.Specs;

/// <summary>
/// The provision half of a run: a <c>Provision</c>-perspective specimen spec.
/// </summary>
/// <param name="ProvisionerId">
/// The id of the provisioner this spec announces itself as.
/// </param>
/// <param name="Lifecycle">The provisioner's lifecycle traits, as its asker declares them.</param>
/// <param name="TimeoutMs">Declared bounds for the provisioner's phases (absent = the enforced defaults).</param>
public abstract record ProvisionSpec(
    string? ProvisionerId,
    Lifecycle Lifecycle,
    PhaseTimeouts? TimeoutMs) : Spec(SpecFamily.Provision), IJsonOnDeserialized
{
    /// <inheritdoc />
    void IJsonOnDeserialized.OnDeserialized()
    {
        // The JSON must declare timeouts within the enforced bounds; specs built in
        // code never pass through here.
        if (TimeoutMs?.Refusal(DeclaredOperations()) is { } refusal)
            throw new JsonException(refusal);
    }

    /// <summary>
    /// The id of the provisioner this spec announces itself as.
    /// </summary>
    [JsonIgnore]
    public string? ProvisionerId { get; init; } = ProvisionerId;

    /// <summary>The provisioner's lifecycle traits (asker-declared).</summary>
    [SpecDiffIgnore]
    public Lifecycle Lifecycle { get; init; } = Lifecycle;

    /// <summary>Declared bounds for the provisioner's phases (absent = the enforced defaults).</summary>
    [SpecDiffIgnore]
    public PhaseTimeouts? TimeoutMs { get; init; } = TimeoutMs;

    /// <summary>
    /// The operations this instance declares.
    /// </summary>
    public abstract IReadOnlyList<InstanceOperation> DeclaredOperations();
}
