using Talvetro.Services;

namespace Talvetro.Ui.Preview;

/// <summary>
/// Decides what happens when the user clicks <c>Nyt forhåndsvisning</c>: when a port is already known
/// it shows it at once; otherwise it probes the ports the folder's slots may hold.
/// Pure — the caller owns the IO and the SignalR invokes — so the single-click contract is unit-testable.
/// </summary>
public static class PreviewClickPlanner
{
    public static PreviewClickPlan Plan(IReadOnlyList<PreviewSlot> slots, string folder, string? activeSlotId, int port)
    {
        ArgumentNullException.ThrowIfNull(slots);

        // Folder match is ordinal, so paths differing only in case or trailing slash count as
        // different folders; slots with no bound folder never match a non-null folder.
        var bound = slots.Where(s => string.Equals(s.BoundFolder, folder, StringComparison.Ordinal)).ToList();
        // A slot of this folder already on the requested port wins outright, before any probing.
        var hit = bound.FirstOrDefault(s => s.Port == port);

        if (hit is not null)
        {
            return PreviewClickPlan.Show(hit.Id);
        }

        // No slot serves this folder, so there is nothing to probe and a fresh slot is claimed.
        if (bound.Count == 0)
        {
            return PreviewClickPlan.ClaimAdditional();
        }

        // The active slot is preferred as probe host only if it belongs to this folder; otherwise
        // the first bound slot is used.
        var probeHost = bound.FirstOrDefault(s => string.Equals(s.Id, activeSlotId, StringComparison.Ordinal)) ?? bound[0];
        return PreviewClickPlan.Probe(probeHost.Id);
    }

    /// <summary>
    /// What follows a probe. A live server claims an additional slot for the click; a dead one
    /// retargets the current slot.
    /// </summary>
    public static PreviewClickPlan AfterProbe(string? currentSlotId, bool live)
    {
        return live ? PreviewClickPlan.ClaimAdditional() : PreviewClickPlan.Retarget(currentSlotId);
    }
}
