using System.Text.Json.Nodes;

namespace BridaVan.Configuration;

internal static class JsonPath
{
    /// <summary>
    /// The value at the segments, and whether the whole path exists.
    /// </summary>
    public static bool TryGet(JsonObject root, IReadOnlyList<string> segments, out JsonNode? value)
    {
        // A path fails the moment any step before the last is missing or is not an object; a
        // scalar in the way counts as missing.
        value = null;
        var node = root;
        for (var i = 0; i < segments.Count - 1; i++)
        {
            if (node[segments[i]] is not JsonObject child)
            {
                return false;
            }

            node = child;
        }

        // An empty segment list would index out of range here; callers pass at least one segment.
        return node.TryGetPropertyValue(segments[^1], out value);
    }

    /// <summary>
    /// The value at the segments; <see langword="null"/> where none lives there.
    /// </summary>
    public static JsonNode? Get(JsonObject root, IReadOnlyList<string> segments)
    {
        return TryGet(root, segments, out var value) ? value : null;
    }

    /// <summary>
    /// Set the value at the segments; an absent or non-object part is a new object.
    /// </summary>
    public static void Set(JsonObject root, IReadOnlyList<string> segments, JsonNode value)
    {
        var node = root;
        for (var i = 0; i < segments.Count - 1; i++)
        {
            if (node[segments[i]] is not JsonObject child)
            {
                // A scalar or list in the way is replaced, so setting under it discards the old
                // value.
                child = [];
                node[segments[i]] = child;
            }

            node = child;
        }

        node[segments[^1]] = value;
    }

    /// <summary>
    /// Merge a partial JSON object into the one at the segments; an absent or scalar one is written whole.
    /// </summary>
    public static void Merge(JsonObject root, IReadOnlyList<string> segments, JsonObject value)
    {
        if (Get(root, segments) is not JsonObject target)
        {
            Set(root, segments, value);
            return;
        }

        // Copied to a list first and each value cloned, so the nodes stay owned by the partial
        // object and are not reparented into the target.
        foreach (var (key, node) in value.ToList())
        {
            target[key] = node?.DeepClone();
        }
    }

    /// <summary>
    /// Overlay one JSON object over another, merging nested objects at any depth; scalars and lists are replaced.
    /// </summary>
    public static void Overlay(JsonObject target, JsonObject over)
    {
        foreach (var (key, node) in over)
        {
            // Only two objects are merged; an object over a scalar, or a scalar over an object,
            // replaces the old value outright.
            if (node is JsonObject source && target[key] is JsonObject object_)
            {
                Overlay(object_, source);
            }
            else
            {
                target[key] = node?.DeepClone();
            }
        }
    }

    /// <summary>
    /// Remove the value at the segments.
    /// </summary>
    public static void Remove(JsonObject root, IReadOnlyList<string> segments)
    {
        var node = root;
        for (var i = 0; i < segments.Count - 1; i++)
        {
            if (node[segments[i]] is not JsonObject child)
            {
                return;
            }

            node = child;
        }

        node.Remove(segments[^1]);
    }

    /// <summary>
    /// Remove empty objects left under the root, at any depth.
    /// </summary>
    public static void Prune(JsonObject root)
    {
        // Enumerating a copy lets keys be removed while walking.
        foreach (var (key, node) in root.ToList())
        {
            if (node is not JsonObject child)
            {
                continue;
            }

            // Children are pruned first, so an object holding only empty objects becomes empty and
            // is removed too.
            Prune(child);
            if (child.Count == 0)
            {
                root.Remove(key);
            }
        }
    }

    /// <summary>
    /// Every leaf path in the object, in the dotted form the catalog uses.
    /// </summary>
    public static IEnumerable<string> LeafPaths(JsonObject root, string prefix = "")
    {
        foreach (var (key, node) in root)
        {
            // A key that itself holds a dot gives a path that cannot be told apart from a nested
            // one.
            var path = prefix.Length == 0 ? key : $"{prefix}.{key}";
            if (node is JsonObject child)
            {
                foreach (var leaf in LeafPaths(child, path))
                {
                    yield return leaf;
                }
            }
            else
            {
                // Empty objects yield nothing, and lists count as single leaves.
                yield return path;
            }
        }
    }
}
