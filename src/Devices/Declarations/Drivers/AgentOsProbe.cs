namespace BridaVan.Devices.Declarations.Drivers;

/// <summary>Probes one agent OS endpoint; true when that endpoint answers as an agent OS.</summary>
public delegate Task<bool> AgentOsProbe(string host, int port, CancellationToken cancellationToken);
