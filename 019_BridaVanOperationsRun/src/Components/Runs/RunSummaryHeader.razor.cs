using BridaVan.Operations.Run.Engine.Results;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Runs;


/// <summary>
/// Identity — what ran, how it was started.
/// </summary>
public sealed record RunIdentity(
    string? Name = null,
    string? KindIcon = null,
    string? KindTooltip = null,
    string? Trigger = null,
    string? TriggerDetail = null);

/// <summary>
/// Headline execution facet — clock only.
/// </summary>
public sealed record RunClock(DateTimeOffset? StartedAt = null, DateTimeOffset? EndedAt = null);

/// <summary>One bar segment's worth of outcome counts.</summary>
public sealed record OutcomeTally(TestOutcome Outcome, int Count);

/// <summary>
/// One fact a caller supplies for the card-title strip.
/// <paramref name="Class"/> is an optional Tailwind class for accent colouring
/// (e.g. <c>"text-amber-600"</c>).
/// </summary>
public sealed record HeadlineFact(string Text, string? Class = null);
