using System.Net.Http;
using System.Net.Http.Json;
using BridaVan.Desktop.Windows;
using BridaVan.Desktop.Windows.Components;
using BridaVan.Desktop.Windows.Components.Pages;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Desktop.Core.Auth;
using BridaVan.Shared.Network;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Authorization;
using BridaVan.UI.Components.Layout;
using BridaVan.UI.Components.Settings;
using BridaVan.UI.Components.Pages;

namespace BridaVan.Desktop.Windows.Components;

/// <summary>
/// Holds only namespace imports for the pages; Execute does nothing.
/// </summary>
public class _Imports
{
    protected void Execute()
    {
    }
}
