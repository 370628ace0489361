using System;
using System.Collections.Generic;

namespace BridaVan.Operations.Run.Engine;

/// <summary>Termination outcome of a run. The shell maps this to its own exit code.</summary>
/// <param name="End">Why the run ended (clean tests, a script error, cancellation, …).</param>
/// <param name="Collector">Per-step status records (for the summary artifact).</param>
/// <param name="Failure">The error behind a script-error end, if any.</param>
/// <param name="UnreachableMcp">MCP servers that could not be reached.</param>
public sealed record RunResult(RunEnd End, SummaryCollector Collector, Exception? Failure, IReadOnlyList<string> UnreachableMcp);
