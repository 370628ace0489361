using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Dreaming;

/// <summary>
/// Opt-in confirmation shown before Dreaming is turned on: explains in plain language what
/// enabling it means (the app can change your tests and rules based on past runs, only after you
/// approve each change), names the risks honestly — learned edits can build up and drift your
/// tests in the wrong direction — and requires you to tick that you've backed the project up
/// before the activate button unlocks.
/// </summary>
public partial class DreamingActivationDialog : ComponentBase
{
    [Parameter]
    public bool Open { get; set; }

    [Parameter]
    public EventCallback OnActivate { get; set; }

    [Parameter]
    public EventCallback OnCancel { get; set; }

    private bool _ack;
    private bool _wasOpen;

    /// <summary>
    /// Compares with the previous open state so the tick resets only on a closed-to-open change,
    /// not on every re-render while open.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Reset the checkbox every time the dialog (re)opens.
        if (Open && !_wasOpen) _ack = false;
        _wasOpen = Open;
    }

    /// <summary>
    /// Anything other than a boxed true, including null, counts as unticked and keeps the activate
    /// button disabled.
    /// </summary>
    private void OnAckChanged(ChangeEventArgs e) => _ack = e.Value is true;
}
