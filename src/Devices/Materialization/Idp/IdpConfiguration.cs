namespace BridaVan.Devices.Materialization.Idp;

/// <summary>What of the IDP access is configured, read without validating it.</summary>
public sealed record IdpConfiguration(bool HasEndpoint, bool HasApiKey);
