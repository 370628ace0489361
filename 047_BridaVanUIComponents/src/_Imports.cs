global using BlazorBlueprint.Components;
global using BlazorBlueprint.Primitives;
global using BlazorBlueprint.Icons.Lucide;
global using BridaVan.Shared.Components;
global using Presentation = BridaVan.Shared.Presentation;
global using Transport = BridaVan.Shared.Transport;
global using Boundary = BridaVan.Shared.Boundary;
global using WorkspaceState = BridaVan.Shared.WorkspaceState;
