using System.Collections.Generic;

namespace BridaVan.Projects.Forge;

/// <summary>What the builder gathered for a new forge process — the description and
/// the inputs the model should read.</summary>
/// <param name="Description">Plainly what the builder wants — the seed of the process.</param>
/// <param name="Files">Any code (built-in or project) the model should read as a starting point.</param>
/// <param name="ExampleFolder">A folder of example images, images in the method's input format.</param>
/// <param name="TargetFile">A module file to save the created process to; the default location otherwise.</param>
internal sealed record ForgeInputs(string Description, IReadOnlyList<string> Files, string ExampleFolder, string TargetFile);

/// <summary>What a forge process does.</summary>
public enum ForgeKind
{
    /// <summary>No process.</summary>
    None,

    /// <summary>Create a process from a plain description.</summary>
    Vibe,

    /// <summary>Create a process from a description plus inputs.</summary>
    Process
}

/// <summary>The steps of creating a process.</summary>
public enum ForgeStep
{
    /// <summary>No process to create.</summary>
    Idle,

    /// <summary>Reading the inputs.</summary>
    Reading,

    /// <summary>Restating the description.</summary>
    Understanding,

    /// <summary>Asking what is still missing.</summary>
    Questions,

    /// <summary>Writing the process.</summary>
    Writing,

    /// <summary>Checking the code against the rules.</summary>
    Checking,

    /// <summary>Rewriting because it did not satisfy the rules.</summary>
    Retrying,

    /// <summary>Running the process on an example.</summary>
    Testing,

    /// <summary>Handled, ready for another description.</summary>
    Done
}

/// <summary>What is shown while a process is being created.</summary>
/// <param name="Id">The process identifier — empty while still being determined.</param>
/// <param name="Kind">Vibe or process.</param>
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
