namespace BridaVan.Configuration;

/// <summary>
/// A part of the configuration tree, sitting under <typeparamref name="TParent"/>
/// (<see cref="BridaVanConfig"/> for a part at the top); its path is its parent's and its own [ConfigKey] segment.
/// </summary>
public interface IConfigPart<TParent> : IBridaVanConfig
    where TParent : IBridaVanConfig;
