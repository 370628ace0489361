namespace BridaVan.Operations.Run.Models;

/// <summary>One argument of a tool call: its key, the clipped text shown and the full text on hover.</summary>
public sealed record ChipArg(string Key, string Display, string Full);
