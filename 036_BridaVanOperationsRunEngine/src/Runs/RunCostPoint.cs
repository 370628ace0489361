using System;

namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>One finished run on the cost timeline — when it ran and what it cost. Data, not rendering.</summary>
public sealed record RunCostPoint(DateTimeOffset When, decimal? Cost, int Tests);
