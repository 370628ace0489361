namespace BridaVan.Operations.Run.Models;

/// <summary>A system notice's kind.</summary>
public enum SystemNoticeKind
{
    /// <summary>Something failed and the operator must see it.</summary>
    Error,

    /// <summary>Something worth a glance but rarely blocking.</summary>
    Info,

    /// <summary>A stage note in the conversation log.</summary>
    Stage,
}
