namespace BridaVan.Operations.Run.Models;

/// <summary>A notice of the run; <paramref name="Stage"/> marks one that ends the tests (the teardown's start, say).</summary>
public sealed record NoticeContent(string Text, bool Stage);
