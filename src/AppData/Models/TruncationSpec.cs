namespace BridaVan.AppData.Models;

/// <summary>How a long conversation is summarized: the context window and threshold it uses.</summary>
public sealed record TruncationSpec(int MaxInputTokens, double Threshold);
