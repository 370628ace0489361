namespace BridaVan.Devices.Declarations.Drivers;

using System.Text.Json.Nodes;

/// <summary>
/// One capability a driver exposes. Driver-agnostic: a (driver × platform) pair publishes its
/// own capability set as part of a <see cref="DriverToolGroup"/>. Consumers operating on a
/// generic driver reference work only with the abstract base type.
/// </summary>
public abstract record Capability(string Name)
{
    /// <summary>JSON-Schema for this capability's arguments. Renders as a tool's <c>inputSchema</c>.</summary>
    public abstract JsonNode InputSchema { get; }

    /// <summary>
    /// A failure can be reported through CapabilityResult.IsError instead of throwing.
    /// </summary>
    public abstract Task<CapabilityResult> InvokeAsync(JsonNode? args);
}
