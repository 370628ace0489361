namespace BridaVan.Projects.Forge;

/// <summary>What is shown while a process is being created.</summary>
/// <param name="Id">The process identifier — empty while still being determined.</param>
/// <param name="Kind">What the forge produces.</param>
/// <param name="Step">The current step.</param>
/// <param name="Understanding">The description restated.</param>
/// <param name="Questions">Open questions, each with its recommendation.</param>
/// <param name="Result">What was produced.</param>
/// <param name="SavedTo">The module file the process was saved to.</param>
/// <param name="Problem">What to show when nothing could be produced.</param>
/// <param name="Item">The item being tested.</param>
/// <param name="Items">How many items are being tested.</param>
public sealed record ForgeSessionState(string Id, ForgeKind Kind, ForgeStep Step,
                                       string Understanding, string Questions, string Result,
                                       string SavedTo, string Problem, int Item, int Items);
