namespace BridaVan.TestCenter.Services;

public enum TriggerHolder { App, RunHost, Headless }

/// <summary>Which field an email rule's keyword matcher tests.</summary>
public enum EmailField { From, Subject, Content }

/// <summary>String-match operator of an email keyword matcher.</summary>
public enum EmailOperator { Contains, DoesNotContain, Is, StartsWith, EndsWith, Matches }

/// <summary>
/// All requires every matcher to hit. Any requires at least one.
/// </summary>
public enum MatchCombinator { All, Any }

public enum FileWatchMatch { Any, All }
