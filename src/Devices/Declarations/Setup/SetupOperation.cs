namespace BridaVan.Devices.Declarations.Setup;

/// <summary>
/// An act a <see cref="ISetup"/> offers about its own payload, such as reinstalling, removing or opening it.
/// </summary>
/// <remarks>
/// The catalogue the application lists and dispatches from is the owning setup's <see cref="ISetup.Operations"/>;
/// while an operation runs, the only one offered is <see cref="Stop"/>.
/// </remarks>
/// <param name="Id">The stable identifier the surface presents the operation under.</param>
/// <param name="Label">The short label the surface presents.</param>
/// <param name="Blurb">The sentence the surface pairs with the label.</param>
/// <param name="Icon">The icon name the surface resolves.</param>
/// <param name="IsDestructive">Whether the operation discards what would otherwise be kept.</param>
/// <param name="RequiresConsent">Whether the operation requires the user's consent before it runs.</param>
/// <param name="Removes">Whether the operation removes the payload, so that its run reports as removing rather than installing.</param>
public sealed record SetupOperation(
    string Id,
    string Label,
    string Blurb,
    string Icon,
    bool IsDestructive = false,
    bool RequiresConsent = false,
    bool Removes = false
)
{
    /// <summary>
    /// The single stop operation, offered while a setup is <see cref="SetupStatus.Busy"/>; it cancels the running
    /// operation.
    /// </summary>
    public static SetupOperation Stop { get; } =
        new(
            Id: "stop",
            Label: "Stop",
            Blurb: "Stops it. What it already downloaded stays.",
            Icon: "circle-stop",
            IsDestructive: false,
            RequiresConsent: false
        );
}
