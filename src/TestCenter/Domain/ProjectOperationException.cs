using System;

namespace BridaVan.TestCenter.Domain;

// A project that cannot be written. An access denial records the folder it concerns; every other
// refused operation carries its own refusal (ProjectRefusal).
public sealed class ProjectOperationException : Exception
{
    /// <summary>
    /// The public constructors leave Refusal null, so callers that branch on Refusal must handle
    /// the null case.
    /// </summary>
    public ProjectOperationException(string message)
        : base(message)
    {
    }

    public ProjectOperationException(string message, Exception inner)
        : base(message, inner)
    {
    }

    /// <summary>
    /// Access denials always go through this constructor, so Folder is set exactly when
    /// IsAccessDenied is true.
    /// </summary>
    private ProjectOperationException(string message, string folder, Exception? inner)
        : base(message, inner)
    {
        Folder = folder;
        IsAccessDenied = true;
        Refusal = ProjectRefusal.AccessDenied;
    }

    /// <summary>
    /// Refused instances never set Folder or IsAccessDenied, even when the refusal given is
    /// AccessDenied.
    /// </summary>
    private ProjectOperationException(string message, ProjectRefusal refusal, Exception? inner)
        : base(message, inner)
    {
        Refusal = refusal;
    }

    // Null when the exception was created without a refusal; an access denial is marked AccessDenied.
    public ProjectRefusal? Refusal { get; }

    public static ProjectOperationException Refused(ProjectRefusal refusal, string message) =>
        new(message, refusal, inner: null);

    public static ProjectOperationException Refused(ProjectRefusal refusal, string message, Exception inner) =>
        new(message, refusal, inner);

    public bool IsAccessDenied { get; }

    public string? Folder { get; }

    /// <summary>
    /// The message names the folder as given, without resolving it to a full path.
    /// </summary>
    public static ProjectOperationException AccessDenied(string folder, Exception? inner = null) =>
        new($"BridaVan Desktop has no access to {folder}.", folder, inner);
}
