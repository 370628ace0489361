namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// GuidanceModel defaults to null for runs made without an assisting model.
/// </summary>
public sealed record RunReportProvenance(
    string Sdk,
    string App,
    string Model,
    string Provider,
    string License,
    string Device,
    string? GuidanceModel = null);
