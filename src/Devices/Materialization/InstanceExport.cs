using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Materialization;

/// <summary>What a started instance hands out: the client specs to reach it and its secrets.</summary>
public sealed record InstanceExport(IReadOnlyList<ClientSpec> ClientSpecs, IReadOnlyList<InstanceSecret> Secrets);
