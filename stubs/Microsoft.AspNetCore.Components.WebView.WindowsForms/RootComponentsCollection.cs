// Compile-only stand-in for Microsoft.AspNetCore.Components.WebView.WindowsForms.RootComponentsCollection
// and RootComponent (the package is not served here).
using System.Collections.ObjectModel;

namespace Microsoft.AspNetCore.Components.WebView.WindowsForms;

/// <summary>The root components of a <see cref="BlazorWebView"/>.</summary>
public class RootComponentsCollection : Collection<RootComponent>
{
    /// <summary>Adds a component of type <typeparamref name="TComponent"/> at <paramref name="selector"/>.</summary>
    public void Add<TComponent>(string selector) where TComponent : IComponent
        => Add(new RootComponent(selector, typeof(TComponent)));
}

/// <summary>A component type and the CSS selector of the element it renders into.</summary>
public class RootComponent(string selector, Type componentType)
{
    public string Selector { get; } = selector;

    public Type ComponentType { get; } = componentType;
}
