using BridaVan.Projects.Ports;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>This queue's runs reaching their end, for the sign that a project of this process waits on.</summary>
/// <remarks>WHY: The desktop's share of a run is its engine process and its record of the run, neither of which the sign-in page ever reads - a run in hand finishes even once its window is gone, so the sign-in can be released without waiting for one.</remarks>
public sealed class AppRunsFinished : IRunsFinished, IDisposable
{
  private readonly IRunQueue _queue;

  public AppRunsFinished(IRunQueue queue)
  {
    _queue = queue;
    _queue.RunCompleted += OnRunCompleted;
  }

  public event Action? RunFinished;

  /// <summary>
  /// The run itself is not passed on; listeners only learn that some run finished.
  /// </summary>
  private void OnRunCompleted(Run _) => RunFinished?.Invoke();

  public void Dispose() => _queue.RunCompleted -= OnRunCompleted;
}
