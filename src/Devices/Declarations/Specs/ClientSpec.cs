namespace BridaVan.Devices.Declarations.Specs;

/// <summary>
/// Base for every client spec; each subclass supplies its own connect timeout used when none is
/// given.
/// </summary>
public abstract record ClientSpec : Spec
{
    readonly int? connectTimeoutMs;

    protected abstract TimeSpan DefaultConnectTimeout { get; }

    protected ClientSpec()
        : base(SpecFamily.Client)
    {
    }

    /// <summary>
    /// Excluded from spec diffs, so changing only the timeout does not count as a spec change.
    /// </summary>
    [SpecDiffIgnore]
    public int? ConnectTimeoutMs
    {
        get => connectTimeoutMs;
        init => connectTimeoutMs = value;
    }

    /// <summary>
    /// A set ConnectTimeoutMs always wins, even zero or negative; only null falls back to the
    /// default.
    /// </summary>
    public TimeSpan ConnectLimit()
        => ConnectTimeoutMs is { } v ? TimeSpan.FromMilliseconds(v) : DefaultConnectTimeout;
}
