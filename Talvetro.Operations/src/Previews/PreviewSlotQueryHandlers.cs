/*
 * Lists the stored preview slots and checks whether one slot's port is being listened on by
 * passing that port to the probe.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Previews;

public sealed class ListPreviewSlotsQueryHandler(IPreviewStore previews) : IQueryHandler<ListPreviewSlotsQuery, IReadOnlyList<PreviewSlot>>
{
    public Task<IReadOnlyList<PreviewSlot>> HandleAsync(ListPreviewSlotsQuery query, CancellationToken ct = default) =>
        Task.FromResult(previews.GetSlots());
}

public sealed class ProbePreviewSlotQueryHandler(IPreviewStore previews, IPreviewProbe probe) : IQueryHandler<ProbePreviewSlotQuery, bool>
{
    public Task<bool> HandleAsync(ProbePreviewSlotQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);
        var slot = previews.Get(query.Id);
        // A missing slot, a disabled slot, or a slot with no port answers false without calling
        // the probe. The pattern also unwraps the nullable port into port.
        if (slot is null || !slot.Enabled || slot.Port is not { } port)
            return Task.FromResult(false);
        return probe.IsListeningAsync(port, ct);
    }
}
