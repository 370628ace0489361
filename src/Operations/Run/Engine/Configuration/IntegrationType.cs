namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>The kind of system an integration connects to.</summary>
public enum IntegrationType
{
    /// <summary>
    /// Written to disk as its camelCase name, so renaming a member breaks existing files.
    /// </summary>
    Email = 0,
}
