namespace Talvetro.Ui.Sessions;

/// <summary>
/// Merges the current ordering of one bucket of session ids with the
/// client's remembered tab order:
///
/// - ids the remembered order knows keep that order, ahead of unknown
///   (freshly created) ids;
/// - remembered ids with no live session are dropped;
/// - duplicates collapse to their first occurrence;
/// - unknown ids trail in their current order.
///
/// Pure function, isolated for testability.
/// </summary>
public static class TabOrderPlanner
{
    public static IReadOnlyList<string> Apply(
        IReadOnlyList<string> current,
        IReadOnlyList<string> remembered)
    {
        // These early returns hand back the caller's own list instance, not a copy.
        if (remembered is null || remembered.Count == 0 || current.Count == 0)
            return current;

        var live = new HashSet<string>(current, StringComparer.Ordinal);
        var emitted = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>(current.Count);

        foreach (var id in remembered)
        {
            // An id is emitted only if it is live and not already emitted, so stale and repeated
            // remembered ids are skipped.
            if (live.Contains(id) && emitted.Add(id))
                result.Add(id);
        }

        foreach (var id in current)
        {
            // For example, current [c, a, b] with remembered [b, x, a, b] gives [b, a, c].
            if (emitted.Add(id))
                result.Add(id);
        }

        return result;
    }
}
