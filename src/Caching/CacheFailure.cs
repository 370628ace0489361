namespace BridaVan.Caching;

/// <summary>One failure recorded while replaying a cached trajectory (persisted in <see cref="CacheMetadata.Failures"/>): when it happened, at which step, the error message, and how often that step has failed so far.</summary>
public sealed record CacheFailure
{
    /// <summary>When the failure occurred.</summary>
    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>The index of the step that failed.</summary>
    public required int StepIndex { get; init; }

    /// <summary>The failure's error message.</summary>
    public required string ErrorMessage { get; init; }

    /// <summary>How many times this step has failed so far.</summary>
    public required int FailureCountAtStep { get; init; }
}
