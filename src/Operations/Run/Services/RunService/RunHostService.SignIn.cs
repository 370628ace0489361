namespace BridaVan.Operations.Run.Services.RunService;

public sealed partial class RunHostService
{
  /// <summary>Starts the run service's own sign-in, which opens in the browser; the next status shows the account it signed in.</summary>
  public Task SignInAsync()
  {
    _installation?.SignIn();
    return Task.CompletedTask;
  }
}
