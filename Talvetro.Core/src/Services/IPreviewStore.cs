namespace Talvetro.Services;

/// <summary>Stores preview slots and their folder/port bindings.</summary>
public interface IPreviewStore
{
    IReadOnlyList<PreviewSlot> GetSlots();

    PreviewSlot Get(string id);

    /// <summary>
    /// Takes no input; the store chooses the new slot's settings itself.
    /// </summary>
    PreviewSlot AddAuto();

    PreviewSlot Save(PreviewSlot slot);

    PreviewSlot Bind(string id, string folder, int port);

    PreviewSlot Release(string id);

    void ReleaseAll();

    void Remove(string id);
}

/// <summary>A preview slot: a DNS label under the preview domain, optionally bound to a folder's port.</summary>
public sealed record PreviewSlot(string Id, string Label, int? Port, string Name, bool Enabled, string? BoundFolder);
