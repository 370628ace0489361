using System;

namespace BridaVan.Shared;

/// <summary>
/// Turns a cumulative progress percentage into an ETA: null until at least 2 percentage points
/// of progress and 3 s have passed since the anchor step, then a linear extrapolation of the
/// rate since that anchor. A percentage below the highest one seen restarts the anchor.
/// </summary>
public sealed class ProgressPace
{
    private const int MinPercentForEstimate = 2;
    private const int FullPercent = 100;
    private static readonly TimeSpan MinTimeForEstimate = TimeSpan.FromSeconds(3);

    private (DateTimeOffset at, int pct, int highest)? _step;

    public TimeSpan? Observe(int? percent, DateTimeOffset now)
    {
        // Null percent resets all estimator state and returns null.
        if (percent is not { } p)
        {
            _step = null;
            return null;
        }

        var (t0, pct0, prevHighest) = _step is { highest: var high } s && p >= high ? s : (now, p, p);
        this._step = (t0, pct0, p);

        var dp = p - pct0;
        var dt = now - t0;
        return dp < MinPercentForEstimate || dt < MinTimeForEstimate
            ? null
            : dt / dp * (FullPercent - p);
    }
}
