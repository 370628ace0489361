namespace BridaVan.Operations.Run.Models;

/// <summary>One item of a speaker's turn: narration, a tool chip or a flow of them, or a notice.</summary>
public interface IBlockItem;
