using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("BridaVan.Integration.Agent.Telemetry.Tests")]
