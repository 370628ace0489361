using BridaVan.Operations.Run.Host;

namespace BridaVan.Operations.Run.Services.RunService;

public sealed partial class RunHostService
{
  /// <summary>Launches the run service now and waits, up to StartTimeout, until it answers.</summary>
  public async Task StartAsync(CancellationToken cancellationToken = default)
  {
    // With no installation it returns without starting or waiting.
    if (_installation == null) return;
    _installation.Start();
    var deadline = DateTimeOffset.UtcNow + StartTimeout;
    while (DateTimeOffset.UtcNow < deadline)
    {
      // The deadline is checked before each refresh, so the wait can pass StartTimeout by one
      // refresh plus one ConnectTimeout delay.
      await RefreshAsync(cancellationToken);
      if (State != RunHostState.NotRunning) return;
      await Task.Delay(ConnectTimeout, cancellationToken);
    }

    throw new TimeoutException("The run service did not answer after it was started.");
  }
}
