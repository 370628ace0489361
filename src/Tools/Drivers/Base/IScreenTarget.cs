namespace BridaVan.Tools.Drivers.Base;

/// <summary>
/// A target that acts through a screen of type <typeparamref name="TScreen"/>; the screen
/// capabilities build their tools over it. Null while the target has no screen (not bound yet, or
/// its device cannot be reached).
/// </summary>
public interface IScreenTarget<out TScreen>
    where TScreen : class
{
    TScreen? Screen { get; }
}
