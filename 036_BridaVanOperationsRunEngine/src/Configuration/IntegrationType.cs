namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>
/// Email is currently the only integration kind.
/// </summary>
public enum IntegrationType
{
  Email
}
