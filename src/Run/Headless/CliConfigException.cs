using System;

namespace BridaVan.Run.Headless;

/// <summary>
/// Thrown while resolving configuration or credentials for the CLI.
/// </summary>
public sealed class CliConfigException(string message) : Exception(message);
