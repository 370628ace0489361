using System;
using System.Collections.Concurrent;
using BridaVan.Configuration;
using BridaVan.Persistence;
using BridaVan.Projects.Ports;
using BridaVan.Run.Headless;

namespace BridaVan.Cli.Commands.Mcp;

/// <summary>One configuration service per project root, created on first use.</summary>
internal sealed class CliProjectConfigurations(CliConfiguration configuration) : IProjectConfigurations
{
  /// <summary>
  /// Project roots are compared with ordinal comparison, so paths that differ only in case get
  /// separate services.
  /// </summary>
  readonly ConcurrentDictionary<string, IConfigService> _configs = new(StringComparer.Ordinal);

  /// <summary>
  /// Under a race GetOrAdd may run the factory twice, but only one result is kept per root.
  /// </summary>
  public IConfigService For(ProjectRoot root) => _configs.GetOrAdd(root.Path, path => configuration.ConfigOf(path));
}
