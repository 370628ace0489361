namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>One <c>&lt;testcase&gt;</c> of a JUnit document: the test, the file it came from (its class name), its
/// status word and reason, how long it took, the captured output and the attached files.</summary>
public sealed record JUnitCase(
    string Name,
    string ClassName,
    string Status,
    string? Reason,
    TimeSpan? Duration,
    string? SystemOut,
    IReadOnlyList<string>? Attachments);
