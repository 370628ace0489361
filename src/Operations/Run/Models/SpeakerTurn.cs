namespace BridaVan.Operations.Run.Models;

/// <summary>What one speaker said in a row; <paramref name="Handoff"/> marks a turn that took over from another speaker.</summary>
public sealed record SpeakerTurn(Speaker Speaker, bool Handoff, List<IBlockItem> Items);
