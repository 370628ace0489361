using System.Text.Json.Nodes;

namespace BridaVan.Drivers;

public abstract record Capability(string Name)
{
    /// <summary>
    /// Schema describing the JSON that Invoke receives as args.
    /// </summary>
    public abstract JsonNode InputSchema { get; }

    public abstract CapabilityResult Invoke(JsonNode args);
}
