using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// Rate can be null, so a run may be recorded without token pricing.
/// </summary>
public sealed record RunProvenance(
    string ModelId,
    string Provider,
    string License,
    string SdkVersion,
    string AppVersion,
    TokenRate? Rate);

public sealed record RunGuidanceProvenance(
    string ModelId,
    TokenRate? Rate);
