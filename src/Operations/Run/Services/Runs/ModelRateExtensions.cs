using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Shared.Pricing;
using TokenRate = BridaVan.Operations.Run.Engine.Runs.TokenRate;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>AppData's <see cref="ModelRate"/> → the executor's <see cref="TokenRate"/>.</summary>
public static class ModelRateExtensions
{
	/// <summary>
	/// Positional mapping: arguments must stay in TokenRate's parameter order (input, output, cache
	/// write, cache read), all per million tokens.
	/// </summary>
	public static TokenRate ToTokenRate(this ModelRate rate) =>
		new TokenRate(rate.InputPerMTok, rate.OutputPerMTok, rate.CacheWritePerMTok, rate.CacheReadPerMTok);
}
