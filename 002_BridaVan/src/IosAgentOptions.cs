using BridaVan.Tools.Ios;

namespace BridaVan;

/// <summary>
/// Options for an <see cref="IosAgent"/>.
/// </summary>
public sealed class IosAgentOptions : AgentOptions
{
    /// <summary>The BridaVan Runner host; defaults to localhost.</summary>
    public string Host { get; set; } = "localhost";

    /// <summary>The BridaVan Runner port; defaults to 10882.</summary>
    public int Port { get; set; } = 10882;

    /// <summary>A custom agent OS; overrides <see cref="Host"/> and <see cref="Port"/>.</summary>
    public IIosAgentOs? AgentOs { get; set; }
}
