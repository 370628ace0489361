using System;
using BridaVan.TestCenter.Services;

namespace BridaVan.TestCenter.Services;

/// <summary>A persisted trigger record. Concrete kinds derive from it.</summary>
public abstract record Trigger
{
    public const string TestKind = "test";

    public const string PlanKind = "plan";

    protected Trigger()
    {
    }

    /// <summary>
    /// Record copy constructor that `with` relies on. It copies Id as well, so every `with` copy
    /// keeps the original's Id instead of minting a new one.
    /// </summary>
    protected Trigger(Trigger original)
    {
        this.Id = original.Id;
        this.TargetPath = original.TargetPath;
        this.Kind = original.Kind;
        this.ProfileId = original.ProfileId;
        this.Enabled = original.Enabled;
        this.LastRunUtc = original.LastRunUtc;
        this.LastOutcome = original.LastOutcome;
    }

    /// <summary>
    /// A new instance gets a fresh 32-character hex Guid. Copies keep the existing value.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    public string TargetPath { get; init; } = "";

    /// <summary>
    /// The default matches TestKind.
    /// </summary>
    public string Kind { get; init; } = "test";

    public string ProfileId { get; init; } = "";

    public bool Enabled { get; init; } = true;

    public DateTimeOffset? LastRunUtc { get; init; }

    public string LastOutcome { get; init; } = "";

    public virtual Trigger WithEnabled(bool enabled) => this with { Enabled = enabled };
}
