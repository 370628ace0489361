using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BridaVan.Operations.Run.Engine.Analytics;

namespace BridaVan.Analytics;

/// <summary>Turns a typed event into the snake_cased properties PostHog expects.</summary>
internal static class EventProperties
{
    /// <summary>
    /// Reflection runs once per event type; the cache is shared across threads.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> Members = new();

    public static Dictionary<string, object?> Of(IDesktopEvent desktopEvent)
    {
        Dictionary<string, object?> values = new(StringComparer.Ordinal);
        foreach (var member in MembersOf(desktopEvent.GetType()))
        {
            // Nulls are dropped rather than sent as null.
            var value = member.GetValue(desktopEvent);
            if (value is not null)
            {
                values[SnakeCase(member.Name)] = ValueOf(value);
            }
        }

        return values;
    }

    /// <summary>The whole vocabulary, for the allow-list.</summary>
    public static IEnumerable<string> KeysOf(Type eventType) => MembersOf(eventType).Select(m => SnakeCase(m.Name));

    private static PropertyInfo[] MembersOf(Type eventType) =>
        Members.GetOrAdd(
            eventType,
            t => t.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.Name != nameof(IDesktopEvent.Name))
                .ToArray()
        );

    /// <summary>
    /// Enums by their api name, durations by whole seconds, ids as text; everything else
    /// as it is.
    /// </summary>
    private static object? ValueOf(object value) =>
        value switch
        {
            Enum @enum => SnakeCase(@enum.ToString()),
            TimeSpan span => (int)Math.Round(span.TotalSeconds),
            Guid guid => guid.ToString("D"),
            _ => value,
        };

    /// <summary>PascalCase to snake_case, with the acronyms the vocabulary keeps whole.</summary>
    public static string SnakeCase(string name)
    {
        StringBuilder builder = new(name.Length + 4);
        for (var i = 0; i < name.Length; i++)
        {
            var ch = name[i];
            if (char.IsUpper(ch))
            {
                // An underscore goes before an upper-case letter that follows a lower-case one or
                // starts a new word after a run: "CliMode" gives "cli_mode", "HTTPStatus" gives
                // "http_status", "ID" gives "id".
                if (i > 0 && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]))))
                {
                    builder.Append('_');
                }

                builder.Append(char.ToLowerInvariant(ch));
                continue;
            }

            builder.Append(ch);
        }

        return builder.ToString();
    }
}
