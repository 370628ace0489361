global using System;
global using System.Collections;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
global using System.Net.Http;
global using System.Net.Http.Json;
global using System.Text;
global using System.Threading;
global using System.Threading.Tasks;
global using BridaVan.Projects;
global using BridaVan.Shared.Auth;
global using BridaVan.Shared.Onboarding;
global using BlazorBlueprint.Components;
global using BlazorBlueprint.Icons.Lucide;
global using Microsoft.AspNetCore.Components;
global using Microsoft.AspNetCore.Components.Authorization;
global using Microsoft.AspNetCore.Components.Forms;
global using Microsoft.AspNetCore.Components.Web;
global using Microsoft.AspNetCore.Components.Web.Virtualization;
global using Microsoft.Extensions.Options;

namespace BridaVan.Devices.DeviceCenter
{
    /// <summary>
    /// The global usings above reach every C# file in this assembly, so dropping one can break
    /// files that never name that namespace.
    /// </summary>
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
