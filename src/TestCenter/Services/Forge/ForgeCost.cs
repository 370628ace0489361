using System.Collections.Generic;
using BridaVan.AppData.UserConfiguration;

namespace BridaVan.TestCenter.Services.Forge;

/// <summary>
/// Aggregated LLM cost of one forge generation: the input + output tokens
/// summed across the exchanges, plus the USD price summed from the
/// per-call costs the providers report. The USD figure is <c>null</c>
/// unless at least one call was priced.
/// </summary>
public sealed record ForgeCost(long InputTokens, long OutputTokens, decimal? UsdCost, string ModelLabel)
{
    /// <summary>Zero cost (nothing generated / no usage known).</summary>
    public static readonly ForgeCost None = new(0, 0, null, "");

    /// <summary>
    /// With both halves counted in long, a sum beyond long.MaxValue wraps unless the context is
    /// checked.
    /// </summary>
    public long TotalTokens => InputTokens + OutputTokens;

    /// <summary>
    /// Sums this with another generation's cost. The model label
    /// keeps the last non-empty one.
    /// </summary>
    public ForgeCost Add(ForgeCost other) => new(
        InputTokens + other.InputTokens,
        OutputTokens + other.OutputTokens,
        (UsdCost, other.UsdCost) switch
        {
            ({ } a, { } b) => a + b,
            ({ } a, null) => a,
            (null, { } b) => b,
            _ => null,
        },
        string.IsNullOrEmpty(other.ModelLabel) ? ModelLabel : other.ModelLabel);

}

/// <summary>
/// A successful forge prompt run: the revised prompt's markdown plus the
/// cost of producing the edit.
/// </summary>
public sealed record GeneratedUiSection(string Markdown, ForgeCost Cost);

/// <summary>
/// A generated custom tool: the file name, the C# source the model wrote,
/// and the cost. A failing compile travels too, with its errors.
/// </summary>
public sealed record GeneratedCustomTool(
    string FileName,
    string CsharpSource,
    ForgeCost Cost,
    bool Compiled = true,
    IReadOnlyList<string>? CompileErrors = null);

/// <summary>
/// The outcome of a static sufficiency check on the needs markdown: whether
/// it suffices, and why if not. Ready ⇒ proceed to synthesis.
/// </summary>
public sealed record ForgeVerdict(
    VerdictStatus Status,
    string Understanding,
    string MissingInfo,
    string RejectionReason,
    ForgeCost Cost,
    string AgentSteps = "")
{
    /// <summary>True when the scenario is complete enough to generate tests from.</summary>
    public bool Sufficient => Status == VerdictStatus.Ready;

    /// <summary>
    /// Rejected and agent task both leave Sufficient false; callers tell them apart with these
    /// flags.
    /// </summary>
    public bool Rejected => Status == VerdictStatus.Rejected;

    /// <summary>
    /// An agent task carries its steps in AgentSteps, which is empty for the other statuses.
    /// </summary>
    public bool IsAgentTask => Status == VerdictStatus.AgentTask;
}
