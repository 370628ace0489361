using System.Collections.Generic;

namespace BridaVan.Projects.Forge;

/// <summary>What the builder gathered for a new forge process — the description and
/// the inputs the model should read.</summary>
/// <param name="Description">Plainly what the builder wants — the seed of the process.</param>
/// <param name="Files">Any code (built-in or project) the model should read as a starting point.</param>
/// <param name="ExampleFolder">A folder of example images, images in the method's input format.</param>
/// <param name="TargetFile">A module file to save the created process to; the default location otherwise.</param>
internal sealed record ForgeInputs(string Description, IReadOnlyList<string> Files, string ExampleFolder, string TargetFile);
