namespace BridaVan.TestCenter.Domain;

/// <summary>
/// Reasons a project operation is refused instead of carried out.
/// </summary>
public enum ProjectRefusal
{
    UnsavedDraft,
    ChangedSinceRead,
    OutsideProject,
    NameTaken,
    NotFound,
    Disabled,
    RunServiceUnavailable,
    NotSignedIn,
    DeviceBusy,
    RevisionRequired,
    ConfirmationRequired,
    Declined,
    AccessDenied,
    RunInProgress,
    Unavailable,
    UserDeclined,
    InvalidRequest,
    Invalid,
    InvalidValue,
    Conflict,
    SetupUnavailable,
}
