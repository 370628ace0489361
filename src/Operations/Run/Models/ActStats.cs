namespace BridaVan.Operations.Run.Models;

/// <summary>An act's tool calls and the errors said in it.</summary>
public sealed record ActStats(int Calls = 0, int Errors = 0);
