namespace BridaVan.Configuration;

/// <summary>
/// A configuration section, as:
///   public sealed record RecordingConfig(RecordingLocation? Location = null) : IBridaVanConfig { }
/// </summary>
public interface IBridaVanConfig
{
    /// <summary>Brought to its canonical form; null means it failed validation,
    /// with the errors already added to the report.</summary>
    IBridaVanConfig? Normalize() => this;

    /// <summary>What happened when the value became this one.</summary>
    IBridaVanConfig AfterChangeFrom(IBridaVanConfig previous, DateTimeOffset now) => this;
}

/// <summary>
/// The root section; it keeps the default normalization and change behaviour.
/// </summary>
public sealed record BridaVanConfig : IBridaVanConfig { }
