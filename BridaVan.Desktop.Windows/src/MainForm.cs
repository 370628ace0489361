using System.Windows.Forms;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;

namespace BridaVan.Desktop.Windows;

/// <summary>
/// The app's one window: a <see cref="BlazorWebView"/> filling the form, rendering
/// <see cref="Components.App"/> into wwwroot/index.html's #app.
/// </summary>
public sealed class MainForm : Form
{
    public MainForm(IServiceProvider services)
    {
        Text = "BridaVan Desktop";
        // Opening size in window units; the minimum stops the layout from being squeezed further.
        ClientSize = new Size(1280, 860);
        MinimumSize = new Size(800, 720);
        StartPosition = FormStartPosition.CenterScreen;

        var webView = new BlazorWebView
        {
            Dock = DockStyle.Fill,
            HostPage = "wwwroot\\index.html",
            Services = services
        };
        webView.RootComponents.Add<Components.App>("#app");
        Controls.Add(webView);
    }
}
