namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// A mistake in an Excel action's request (a sheet, range, name or parameter that does not fit the workbook).
/// The message is written for the agent, telling it what to send instead.
/// </summary>
internal sealed class ExcelToolException(string message) : Exception(message)
{
    /// <summary>A save that would replace a file the call did not open.</summary>
    public static ExcelToolException AlreadyExists(string path) =>
        new($"'{path}' already exists. Set overwrite to true to replace it, or give another save_as path.");
}
