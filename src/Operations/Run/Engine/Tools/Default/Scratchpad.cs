namespace BridaVan.Operations.Run.Engine.Tools.Default;

/// <summary>The run's scratchpad: one text file in the agent workspace that tests of one run share.</summary>
internal static class Scratchpad
{
    public const string FileName = "scratchpad.md";

    public static string PathIn(string workspace) => Path.Combine(workspace, FileName);
}
