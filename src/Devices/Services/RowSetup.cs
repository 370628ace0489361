using BridaVan.Devices.Declarations.Setup;

namespace BridaVan.Devices.Services;

/// <summary>
/// What a device's line in the list shows for its set up — a word, and whether
/// a button is there to press — derived from the things the device depends on.
///
/// "Couldn't have it" is its own, not "not ready": a missing thing points at a
/// button, and this one comes with a sentence instead of one.
/// </summary>
public abstract record RowSetup
{
    public const string SetUpLabel = "Set up";

    public const string SettingUpLabel = "Setting up…";

    /// Shown when a tool this computer cannot have gives no reason of its own.
    public const string NotHereReason = "Not available on this computer";

    private RowSetup() { }

    /// <summary>
    /// What the line shows for the given things a device depends on.
    /// </summary>
    public static RowSetup Of(IReadOnlyList<ISetup> setups)
    {
        // The first unsupported tool in list order decides the reason, and it beats every other
        // status.
        SetupStatus.Unsupported? unsupported = setups
                                               .Select(s => s.Status)
                                               .OfType<SetupStatus.Unsupported>()
                                               .FirstOrDefault();

        // Unsupported is checked before Unchecked, so a device that can never be set up never
        // shows as checking.
        if (unsupported is not null) return new NotHere(unsupported.Reason ?? NotHereReason);

        // Told apart from "still needed" — the difference is whether a button
        // is shown.
        if (setups.Any(s => s.Status is SetupStatus.Unchecked)) { return new Checking(); }

        // An empty list passes All, so a device that depends on nothing is Ready.
        if (setups.All(s => s.IsPresent)) { return new Ready(); }

        // Something missing points at a button.
        return new SetUp(setups.Any(s => s.IsBusy()) ? SettingUpLabel : SetUpLabel);
    }

    public sealed record NotHere(string Reason) : RowSetup;

    public sealed record Checking : RowSetup;

    public sealed record SetUp(string Label) : RowSetup;

    public sealed record Ready : RowSetup;
}
