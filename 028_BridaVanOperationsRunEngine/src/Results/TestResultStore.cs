using System.Text.Json;

namespace BridaVan.Operations.Run.Engine.Results;

/// <summary>
/// The recorded result of each test and each setup/teardown phase: <c>{workspace}/{name}/result.json</c>, a
/// <see cref="TestVerdict"/>. Reading answers null for a missing or unreadable file.
/// </summary>
public static class TestResultStore
{
    public const string FileName = "result.json";

    public static string PathFor(string workspace, string testName) => Path.Combine(workspace, testName, FileName);

    public static void Write(string workspace, TestVerdict verdict)
    {
        var path = PathFor(workspace, verdict.Test);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(verdict, TestVerdict.Json));
    }

    public static void WritePhase(string workspace, TestVerdict verdict) => Write(workspace, verdict);

    public static TestVerdict? TryRead(string workspace, string testName)
    {
        var path = PathFor(workspace, testName);
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<TestVerdict>(File.ReadAllText(path), TestVerdict.Json) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static TestVerdict? TryReadPhase(string workspace, string phaseName) => TryRead(workspace, phaseName);
}
