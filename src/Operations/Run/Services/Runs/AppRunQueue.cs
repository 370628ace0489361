using BridaVan.App;
using Engine = BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Host;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Projects;
using BridaVan.Shared;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>This build's queue: how many triggers run at once comes from settings, and what the queue is shown with is what happened to a run - kept when it ended, cancelled or opened its report, gone silently when it did not run at all.</summary>
public static class AppRunQueue
{
  /// <summary>The queue of this process, with its runs recorded and published when they end.</summary>
  public static RunQueue Create(IRunDispatch dispatch, RunEvents runEvents, ProjectManager projects, RunActivityBridge? activity = null, Configuration.IConfigService? config = null)
  {
    var queue = new RunQueue(dispatch, projects);
    // Paired with RunEnded in RunCompleted; a run that is queued but never completes keeps the
    // count raised.
    queue.RunQueued += _ => activity?.RunEnqueued(); // WHY: The keep-awake side's count is exactly what this queue holds, so it is counted where adding happens, not where running does.
    queue.RunCompleted += run =>
    {
      Record(run, runEvents);
      activity?.RunEnded();
    };
    // Fire and forget: the queue starts on its built-in limit until settings have been read.
    if (config != null) _ = queue.ReadParallelLimitAsync(config);
    return queue;
  }

  /// <summary>What another queue's runs have finished with, for a tab that shows this one - headless's.</summary>
  public static void PublishRemoteOutcomes(RemoteRunQueue remote, RunEvents runEvents) => remote.RunCompleted += run => Publish(run, runEvents);

  private static void Record(Run run, RunEvents runEvents)
  {
    // WHY: A run that never ran left nothing to put back; one that ended, failed or was cancelled still carries the log, answer, timings and step records the next screen renders.
    if (run.Status is RunStatus.Completed or RunStatus.Failed or RunStatus.Canceled && run.GetMessages().Count > 0)
      Engine.RunRecords.Write(run);
    Publish(run, runEvents);
  }

  private static void Publish(Run run, RunEvents runEvents)
  {
    // WHY: The history picks a finished run up when a bell is rung - the same call the scheduler makes at its own run. A run that never started left nothing to show.
    if (run.Status is not (RunStatus.Completed or RunStatus.Failed)) return;
    // A run with no Success value is reported as failed.
    try { runEvents.Publish(new RunCompletedEvent(run.Target, run.Success ?? false, run.ProjectRoot, run.AgentWorkspace, DateTimeOffset.Now)); } catch (Exception ex) when (Boundary.Tolerates(ex)) { } // WHY: A listener that cannot read its project must not cost the run its record.
  }
}
