global using BlazorBlueprint.Components;
global using BlazorBlueprint.Primitives;
global using BlazorBlueprint.Icons.Lucide;
global using Boundary = BridaVan.Shared.Boundary;
global using WorkspaceState = BridaVan.Shared.WorkspaceState;
