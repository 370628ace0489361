namespace BridaVan.Devices.Declarations.Setup;

/// <summary>What kind of thing a prerequisite is.</summary>
public enum PrerequisiteKind
{
    /// <summary>An installed OS/system component.</summary>
    Platform,

    /// <summary>A persistent configuration object.</summary>
    Configuration,

    /// <summary>A per-use tool resource.</summary>
    Tooling
}
