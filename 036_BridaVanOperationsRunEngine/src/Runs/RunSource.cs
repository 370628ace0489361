namespace BridaVan.Operations.Run.Engine.Runs;

public enum RunSource
{
  Manual,
  Scheduled,
  Telegram,
  Email,
  Cli
}
