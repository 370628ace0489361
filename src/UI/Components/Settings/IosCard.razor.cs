using BridaVan.Devices.Declarations.Setup;
using BridaVan.Shared.Storage;
using Microsoft.AspNetCore.Components;

namespace BridaVan.UI.Components.Settings;

/// <summary>
/// iOS Simulator Interactions: XCTest drives the simulator, idb_companion is its input channel. Both
/// are third-party installs, so the card walks the user through installing them rather than doing it for them.
/// </summary>
public partial class IosCard : ComponentBase
{
    [Inject] private IServiceProvider Sp { get; set; } = null!;

    /// <summary>
    /// Setup ids passed to SetupSummary and SetupRows; the order here is the order of the rows.
    /// </summary>
    private static readonly IReadOnlyList<string> Needs = ["xcode", "idb-companion"];
}
