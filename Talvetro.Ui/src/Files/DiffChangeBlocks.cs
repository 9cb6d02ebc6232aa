using Talvetro.Services;

namespace Talvetro.Ui.Files;

/// <summary>
/// Finds the change blocks in a parsed unified diff: each maximal run of add/remove lines, reduced to
/// the line where the run begins. Drives the change navigator's <c>◀ N af M ▶</c> and its zoom-to-block.
/// Pure — the host holds the navigator state
/// and scrolls; the xUnit suite carries the rule. Context (<see cref="DiffLineKind.Context"/>) and empty
/// formatting rows (<see cref="DiffLineKind.Hunk"/>) neither start nor join a block.
/// </summary>
public static class DiffChangeBlocks
{
    /// <summary>The index of each block's first add/remove line, in order — the navigator's stops.</summary>
    public static IReadOnlyList<int> Find(IReadOnlyList<DiffLine>? lines)
    {
        if (lines is null || lines.Count == 0)
        {
            return Array.Empty<int>();
        }

        var starts = new List<int>();
        var inBlock = false;
        for (var i = 0; i < lines.Count; i++)
        {
            var kind = lines[i].Kind;
            // Only Add and Remove count as change lines; Context and Hunk both end a running
            // block.
            var change = kind is DiffLineKind.Add or DiffLineKind.Remove;
            if (change && !inBlock)
            {
                starts.Add(i);
            }

            // Reset on every line, so any non-change line between two runs makes the second run a
            // new block.
            inBlock = change;
        }

        return starts;
    }

    /// <summary>
    /// The next change block from <paramref name="current"/> — the first one going forward when nothing
    /// is current yet, the last one going backward — wrapping at either end. <c>-1</c> when there is none.
    /// </summary>
    public static int Step(int count, int current, bool forward)
    {
        if (count <= 0)
        {
            return -1;
        }

        // Any negative current means nothing is selected, not just -1.
        if (current < 0)
        {
            return forward ? 0 : count - 1;
        }

        // Adding count before the modulo keeps the backward result non-negative, e.g. count 3,
        // current 0 gives 2.
        return forward ? (current + 1) % count : (current - 1 + count) % count;
    }
}
