namespace BridaVan.DesignSystem;

/// <summary>
/// The tone of a status. The ten first members are the tones <see cref="StatusTones"/> draws; the
/// others are the names screens use for them and carry the same value.
/// </summary>
public enum StatusTone
{
    Pass,
    Warning,
    Fail,
    Unclear,
    Broken,
    Blocked,
    Neutral,
    Running,
    Pending,
    Info,

    Passed = Pass, Success = Pass, Ok = Pass, Positive = Pass, Ready = Pass, OnTrack = Pass,
    Warn = Warning, Attention = Warning, Notice = Warning, Missing = Warning,
    Failed = Fail, Error = Fail, Danger = Fail, Destructive = Fail, Critical = Fail, Negative = Fail, Violation = Fail,
    Muted = Neutral, Skipped = Neutral, Stopped = Neutral,
    Busy = Running, Active = Running,
    Queued = Pending,
    Accent = Info,
}
