using System;

namespace BridaVan.UI.Components.Onboarding;

/// <summary>The account step's choice of which workspace to enter.</summary>
public sealed class WorkspaceChoice
{
    private bool _opened;

    public int Count { get; set; }

    public bool? IsTrial { get; set; }

    public Guid? Preselected { get; private set; }

    /// <summary>Records the preselected workspace the first time the choice is opened;
    /// a later opening only replaces it while nothing was preselected.</summary>
    public void Opened(Guid? selected)
    {
        // Only a non-null preselection is kept once set; while it is still null, each opening
        // takes the new value.
        if (_opened && Preselected.HasValue)
            return;
        _opened = true;
        Preselected = selected;
    }
}
