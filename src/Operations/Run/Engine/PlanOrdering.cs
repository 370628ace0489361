namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Pure rewriting of a test file's <c>plan:</c> lists, kept dependency-free so it is tested
/// without a project on disk. Entries are either leaf stems or folder prefixes — a folder's
/// block is every entry that equals or starts with its <c>prefix/</c>.
/// </summary>
public static class PlanOrdering
{
	/// <summary>
	/// Moves the block headed by <paramref name="moved"/> to the position headed by
	/// <paramref name="target"/>: directly before it when it sits below, directly after it when it
	/// sits above — the meaning of dropping a drag onto a row. Moving a folder carries its
	/// entries along. An entry being absent — or a no-op move — returns the list unchanged.
	/// </summary>
	public static IReadOnlyList<string> Move(IReadOnlyList<string> entries, string moved, string target)
	{
		var result = entries.ToList();
		// Moving onto itself is a no-op.
		if (string.Equals(moved, target, StringComparison.Ordinal))
		{
			return result;
		}

		List<int> block = BlockIndices(result, moved);
		int anchor = FirstIndex(result, target);
		if (block.Count == 0 || anchor < 0)
		{
			return result;
		}

		// Decided before removal, while indices still refer to the original list.
		bool before = block[0] > anchor; // the block sits below its target — drop it above
		List<string> lifted = block.Select(i => result[i]).ToList();
		// Removing from the end keeps the lower indices valid.
		foreach (int i in block.Reverse<int>())
		{
			result.RemoveAt(i);
		}

		// Looked up again after removal, because the target's indices shift once the block is
		// gone.
		List<int> targetBlock = BlockIndices(result, target);
		if (targetBlock.Count == 0)
		{
			// The target was inside the moved block, such as a folder dropped onto its own child,
			// so the move is abandoned.
			return entries.ToList();
		}

		// For a folder target, "after" means after its whole block, never between its children.
		int insertAt = before ? targetBlock[0] : targetBlock[^1] + 1;
		result.InsertRange(insertAt, lifted);
		return result;
	}

	/// <summary>
	/// Rewrites a folder to an exact child order: every child block in the list is lifted out
	/// and re-seated, in the given order, at the folder entry's position. A child with nothing to
	/// lift still takes its seat. When the folder entry is missing from the list, the children
	/// and then the folder entry are appended at the end.
	/// </summary>
	public static IReadOnlyList<string> SetChildOrder(IReadOnlyList<string> entries, string folderEntry, IReadOnlyList<string> orderedChildren)
	{
		var result = entries.ToList();

		var blocks = new Dictionary<string, List<string>>(StringComparer.Ordinal);
		// Blocks of nested children can overlap; the set keeps each index from being dropped twice
		// from the rest.
		var taken = new HashSet<int>();
		foreach (string child in orderedChildren)
		{
			var indices = BlockIndices(result, child);
			blocks[child] = indices.Select(i => result[i]).ToList();
			foreach (int i in indices)
			{
				taken.Add(i);
			}
		}

		// What is left after the lift keeps its order; the blocks are concatenated back in the
		// requested order.
		var rest = new List<string>(result.Count);
		for (int i = 0; i < result.Count; i++)
		{
			if (!taken.Contains(i))
			{
				rest.Add(result[i]);
			}
		}

		var rebuilt = new List<string>();
		foreach (string child in orderedChildren)
		{
			// A child absent from the list is inserted as a bare entry so it still gets a place.
			rebuilt.AddRange(blocks[child].Count > 0 ? blocks[child] : [child]);
		}

		// The folder entry keeps its own place, with the children seated before it.
		int anchor = rest.IndexOf(folderEntry);
		if (anchor < 0)
		{
			// Children come before the folder entry here too, matching the in-list case.
			rest.AddRange(rebuilt);
			rest.Add(folderEntry);
			return rest;
		}

		rest.InsertRange(anchor, rebuilt);
		return rest;
	}

	// Indices of the block an entry heads: the entry itself, and for a folder every entry below
	// it. Entries ending in `/` are folders; anything else is a leaf.
	internal static List<int> BlockIndices(List<string> entries, string entry)
	{
		bool folder = entry.EndsWith('/');
		var indices = new List<int>();
		for (int i = 0; i < entries.Count; i++)
		{
			string candidate = entries[i];
			// The prefix match requires the trailing '/', so "a/" does not pull in "ab/x".
			if (string.Equals(candidate, entry, StringComparison.Ordinal) || (folder && candidate.StartsWith(entry, StringComparison.Ordinal)))
			{
				indices.Add(i);
			}
		}

		return indices;
	}

	private static int FirstIndex(List<string> entries, string entry)
	{
		var block = BlockIndices(entries, entry);
		return block.Count == 0 ? -1 : block[0];
	}
}
