namespace BridaVan.UI.Services;

/// <summary>The side of the window the shell's side panel sits on (<see cref="ShellSidebarState.PaneSide"/>).</summary>
public enum PaneSide
{
    Left,
    Right,
}
