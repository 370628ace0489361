// Compile-only stand-in for Microsoft.AspNetCore.Components.WebView.WindowsForms.BlazorWebView
// (the package is not served here). It hosts no web view and renders nothing.
using System.ComponentModel;
using System.Windows.Forms;

namespace Microsoft.AspNetCore.Components.WebView.WindowsForms;

/// <summary>A WinForms control that shows Blazor components in a web view.</summary>
public class BlazorWebView : Control
{
    /// <summary>The page, relative to the app's folder, that the root components render into.</summary>
    [DefaultValue(null)]
    public string? HostPage { get; set; }

    /// <summary>The container the components resolve their services from.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public IServiceProvider Services { get; set; } = default!;

    /// <summary>The components rendered into the host page, each at its CSS selector.</summary>
    public RootComponentsCollection RootComponents { get; } = new();
}
