using System.Text.Json;

namespace BridaVan.Operations.Run.Engine.Results;

/// <summary>
/// The recorded result of each test, <c>{workspace}/{name}/result.json</c>, and of each setup/teardown phase, kept
/// apart in <c>{workspace}/{name}/phase_result.json</c>: a <see cref="TestVerdict"/>. Reading answers null for a
/// missing or unreadable file.
/// </summary>
public static class TestResultStore
{
    public const string FileName = "result.json";
    public const string PhaseFileName = "phase_result.json";

    public static string PathFor(string workspace, string testName) => Path.Combine(workspace, testName, FileName);

    public static void Write(string workspace, TestVerdict verdict) => Save(PathFor(workspace, verdict.Test), verdict);

    public static void WritePhase(string workspace, TestVerdict verdict) =>
        Save(Path.Combine(workspace, verdict.Test, PhaseFileName), verdict);

    public static TestVerdict? TryRead(string workspace, string testName) => Load(PathFor(workspace, testName));

    public static TestVerdict? TryReadPhase(string workspace, string phaseName) =>
        Load(Path.Combine(workspace, phaseName, PhaseFileName));

    private static void Save(string path, TestVerdict verdict)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(verdict, TestVerdict.Json));
    }

    private static TestVerdict? Load(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<TestVerdict>(File.ReadAllText(path), TestVerdict.Json) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
