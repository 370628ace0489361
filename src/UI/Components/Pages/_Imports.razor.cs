namespace BridaVan.UI.Components.Pages;
