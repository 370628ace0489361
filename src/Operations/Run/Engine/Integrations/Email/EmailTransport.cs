namespace BridaVan.Operations.Run.Engine.Integrations.Email;

/// <summary>Factory seam so tests can inject a stub transport without touching the network.</summary>
public delegate IEmailTransport EmailTransportFactory(EmailConnection connection);
