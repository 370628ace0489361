namespace BridaVan.Configuration;

/// <summary>One thing wrong with a configuration: the setting it concerns and why.</summary>
/// <param name="Path">The setting's key, as the settings' files name it.</param>
/// <param name="Reason">What is wrong, worded to follow the key ("is at its default: …").</param>
public sealed record ConfigError(string Path, string Reason)
{
    public override string ToString() => $"{Path} {Reason}";
}
