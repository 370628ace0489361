namespace BridaVan.Drivers;

public abstract record Locator;

/// <summary>
/// Title identifies the window; launch and size stay null unless given.
/// </summary>
public sealed record WindowLocator(
    string Title,
    LaunchIfMissing? LaunchIfMissing = null,
    Size? Size = null) : Locator;
