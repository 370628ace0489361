using System.Linq;
using System.Text.Json.Nodes;
using BridaVan.Persistence;

namespace BridaVan.Configuration;

/// <summary>One configuration value, and where it came from.</summary>
/// <param name="Path">The key, as the settings' files name it.</param>
/// <param name="Value">The final value.</param>
/// <param name="Origin">The highest-precedence origin that set it.</param>
/// <param name="Secret">Whether the value is a secret.</param>
public sealed record ConfigEntry(string Path, JsonNode? Value, ConfigOrigin Origin, bool Secret);
