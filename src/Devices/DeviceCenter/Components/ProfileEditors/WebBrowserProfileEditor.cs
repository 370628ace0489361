using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.DeviceCenter.Components.ProfileFields;
using BridaVan.Devices.Profiles;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;

namespace BridaVan.Devices.DeviceCenter.Components.ProfileEditors;

/// <summary>
/// The Web browser editor: the engine, headless, start page, window size and download folder
/// (<see cref="WebBrowserFields"/>), and the connect timeout; saved through <see cref="DeviceDrafts.WebBrowser"/>.
/// </summary>
public class WebBrowserProfileEditor : ProfileEditorBase
{
    /// <summary>
    /// This is computed once from a default WebClientSpec and passed to TimeoutFields as the
    /// connect default.
    /// </summary>
    private static readonly TimeSpan ConnectDefault = new WebClientSpec().ConnectLimit();

    private int? _connectTimeoutMs;
    private string _browser = DeviceDrafts.DefaultBrowser;
    private bool _headless;
    private string _startUrl = "";
    private PixelSize? _windowSize;
    /// <summary>
    /// These initial values stand for a new device and for a stored device whose client is not a
    /// WebClientSpec.
    /// </summary>
    private string? _downloadDirectory = DeviceDrafts.DefaultDownloadDirectory;

    protected override void OnInitialized()
    {
        // The timeout is taken for any stored client type, before the client type check.
        _connectTimeoutMs = InitialConnectTimeoutMs;
        // A stored device with another client type keeps the defaults.
        if (InitialDevice?.Client is WebClientSpec client)
        {
            _browser = client.Browser;
            _headless = client.Headless;
            // The editor keeps a missing start page as "", the same as StartUrlChanged does.
            _startUrl = client.StartUrl ?? "";
            _windowSize = client.WindowSize;
            // A stored null download folder stays null here instead of taking
            // DefaultDownloadDirectory.
            _downloadDirectory = client.DownloadDirectory;
        }
    }

    public override ProfileBuildResult Build(string id, string name, string description, string devicePrompt) =>
        DeviceDrafts.WebBrowser(Identity(id, name, description, devicePrompt, _connectTimeoutMs), _browser, _headless, _startUrl, _downloadDirectory, _windowSize);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing renders in place; the fields go into two named sections, so these names must
        // match the outlets the host page declares.
        builder.OpenComponent<SectionContent>(0);
        builder.AddComponentParameter(1, "SectionName", "bridavan-device-editor-connection");
        builder.AddAttribute(2, "ChildContent", new RenderFragment(BuildConnection));
        builder.CloseComponent();

        builder.OpenComponent<SectionContent>(3);
        builder.AddComponentParameter(4, "SectionName", "bridavan-device-editor-timeouts");
        builder.AddAttribute(5, "ChildContent", new RenderFragment(BuildTimeouts));
        builder.CloseComponent();
    }

    private void BuildConnection(RenderTreeBuilder builder)
    {
        builder.OpenComponent<WebBrowserFields>(0);
        builder.AddComponentParameter(1, "Browser", _browser);
        // Each Changed callback only stores the value; with this as receiver, the editor
        // re-renders and Build reads the new field.
        builder.AddComponentParameter(2, "BrowserChanged", EventCallback.Factory.Create<string>(this, v => _browser = v));
        builder.AddComponentParameter(3, "Headless", _headless);
        builder.AddComponentParameter(4, "HeadlessChanged", EventCallback.Factory.Create<bool>(this, v => _headless = v));
        builder.AddComponentParameter(5, "StartUrl", _startUrl);
        builder.AddComponentParameter(6, "StartUrlChanged", EventCallback.Factory.Create<string>(this, v => _startUrl = v ?? ""));
        builder.AddComponentParameter(7, "WindowSize", _windowSize);
        builder.AddComponentParameter(8, "WindowSizeChanged", EventCallback.Factory.Create<PixelSize?>(this, v => _windowSize = v));
        builder.AddComponentParameter(9, "DownloadDirectory", _downloadDirectory);
        builder.AddComponentParameter(10, "DownloadDirectoryChanged", EventCallback.Factory.Create<string?>(this, v => _downloadDirectory = v));
        builder.CloseComponent();
    }

    private void BuildTimeouts(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TimeoutFields>(0);
        builder.AddComponentParameter(1, "ConnectDefault", ConnectDefault);
        builder.AddComponentParameter(2, "ConnectTimeoutMs", _connectTimeoutMs);
        // The lambda parameter is typed explicitly so the int? overload of the factory is chosen.
        builder.AddComponentParameter(3, "ConnectTimeoutMsChanged", EventCallback.Factory.Create<int?>(this, (int? v) => { _connectTimeoutMs = v; }));
        builder.CloseComponent();
    }
}
