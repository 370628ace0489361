namespace BridaVan.Desktop.Core.Updates;

/// <summary>
/// ExitCode is that of the codesign process. Output is its stdout followed by its stderr.
/// </summary>
public sealed record CodesignResult(int ExitCode, string Output);
