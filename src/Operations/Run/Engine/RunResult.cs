using System;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// The outcome of one <see cref="RunSessionExecutor.ExecuteAsync"/> call.
/// </summary>
/// <param name="End">How the run ended; <see langword="null"/> only if execution threw before the loop finished.</param>
/// <param name="Collector">Per-session outcomes sent through this handle's proxy client (includes any the model itself sent).</param>
/// <param name="Failure">The error that aborted the run, if any (a <see cref="ModelFailureExceededException"/> in practice).</param>
public sealed record RunResult(RunEnd? End, SummaryCollector Collector, Exception? Failure);
