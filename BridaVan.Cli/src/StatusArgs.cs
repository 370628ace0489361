using BridaVan.Run.Headless;

namespace BridaVan.Cli;

/// <summary>
/// The arguments of the <c>status</c> command.
/// </summary>
internal sealed record StatusArgs(
  // The project whose migrations are reported.
  string ProjectRoot,
  // Whether the settings files should not be read.
  bool IgnoreAppSettings,
  // The globally applicable arguments.
  GlobalArgs Global);
