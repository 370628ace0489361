using System.Reflection;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Loads <c>helpers/*.dll</c> under <see cref="RunnerContext.HelpersDir"/> and instantiates every public, concrete, parameterless
/// <see cref="Tool"/> subclasses found. Problems surface via
/// <see cref="ConversationBuffer.AddError"/>; loading continues for the remaining DLLs.
/// </summary>
public static class HelperToolLoader
{
    /// <summary>
    /// Loads helper <see cref="Tool"/> instances from <see cref="RunnerContext.HelpersDir"/> /*.dll. Missing directory → empty list; file/type loading failures → error messages + continue.
    /// </summary>
    public static IReadOnlyList<Tool> Load(RunnerContext context, ConversationBuffer buffer)
    {
        var helpersDir = Path.Combine(context.ProjectRoot, "helpers");
        if (!Directory.Exists(helpersDir))
        {
            return [];
        }

        List<string> assemblies;
        List<Tool> tools;
        List<string> problems;
        try
        {
            assemblies = [.. Directory.GetFiles(helpersDir, "*.dll")];
            // GetFiles returns files in no guaranteed order, so an ordinal sort keeps the load
            // order and the order of the returned tools the same from run to run.
            assemblies.Sort(StringComparer.Ordinal);
        }
        catch (Exception ex)
        {
            ReportProblem(buffer, "Couldn't load custom tools", $"From {helpersDir}:\n{Describe(ex)}");
            return [];
        }

        // No DLLs at all returns an empty list without any message.
        if (assemblies.Count == 0)
        {
            return [];
        }

        tools = [];
        problems = [];
        foreach (var assemblyPath in assemblies)
        {
            LoadAssemblyTools(assemblyPath, tools, problems);
        }

        if (problems.Count > 0)
        {
            ReportProblem(buffer, "Some custom tools didn't load", $"From {helpersDir}:\n{string.Join("\n", problems)}");
        }

        // This message appears only when nothing failed, since failures are already reported
        // together above.
        if (tools.Count == 0 && problems.Count == 0)
        {
            ReportProblem(buffer,
                "Custom tools not loaded",
                $"No tools found in {helpersDir}: no public Tool subclasses with a parameterless constructor in helpers/*.dll. The agent will run with the built-in tools only.");
        }

        return tools;
    }

    private static void LoadAssemblyTools(string assemblyPath, List<Tool> tools, List<string> problems)
    {
        var fileName = Path.GetFileName(assemblyPath);
        Type[] types;
        try
        {
            types = Assembly.LoadFrom(assemblyPath).GetExportedTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // LoaderExceptions can hold null entries, so the first non-null one gives the root
            // cause, falling back to the outer message.
            var reason = ex.LoaderExceptions.FirstOrDefault(e => e is not null)?.Message ?? ex.Message;
            problems.Add($"{fileName}: {ex.GetType().Name}: {reason}");
            return;
        }
        catch (Exception ex)
        {
            problems.Add($"{fileName}: {Describe(ex)}");
            return;
        }

        foreach (var type in types)
        {
            // Types that are abstract (including interfaces), not Tools, or lack a public
            // parameterless constructor are skipped silently rather than reported.
            if (type.IsAbstract || !typeof(Tool).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) is null)
            {
                continue;
            }

            try
            {
                tools.Add((Tool)Activator.CreateInstance(type)!);
            }
            catch (Exception ex)
            {
                // Activator wraps constructor exceptions in TargetInvocationException, so
                // unwrapping reports the constructor's own message.
                var cause = ex is TargetInvocationException { InnerException: { } inner } ? inner : ex;
                problems.Add($"{fileName}: {type.Name}() failed: {cause.Message}");
            }
        }
    }

    private static string Describe(Exception ex)
    {
        return $"{ex.GetType().Name}: {ex.Message}";
    }

    private static void ReportProblem(ConversationBuffer buffer, string title, string body)
    {
        buffer.AddError($"{title}\n{body}");
    }
}
