using BridaVan.Operations.Run.Engine.Results;

namespace BridaVan.Operations.Run.Models;

/// <summary>One test of a live run as a row: its name and folder, its verdict and the label shown for it, and its report once written.</summary>
public sealed record LiveTestRow(string Name, string Folder, TestOutcome Outcome, string Label, string? ReportPath);
