using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Models;

/// <summary>One test of the run as a tile in the conversation's strip: its name, its verdict, and the act to jump to (null when it has none).</summary>
public sealed record TestTile(string Name, TestOutcome Outcome, int? ActId);
