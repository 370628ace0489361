namespace BridaVan.UI.Services;

/// <summary>
/// The host window's own controls, for a desktop whose window has no native title bar (Windows):
/// the top bar draws minimize, maximize and close and calls these. Registered only by such hosts.
/// </summary>
public interface IWindowChrome
{
    void Minimize();

    void ToggleMaximize();

    void Close();
}
