/*
 * Declares the preview-slot requests the dispatcher routes: listing and probing slots, and adding,
 * saving, binding, releasing or deleting one.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Previews;

public sealed record ListPreviewSlotsQuery : IRequest<IReadOnlyList<PreviewSlot>>;

/// <summary>Whether something listens on the slot's bound port.</summary>
public sealed record ProbePreviewSlotQuery(string Id) : IRequest<bool>;

public sealed record AddPreviewSlotCommand : IRequest<PreviewSlot>;

public sealed record SavePreviewSlotCommand(PreviewSlot Slot) : IRequest<PreviewSlot>;

public sealed record BindPreviewSlotCommand(string Id, string Folder, int Port) : IRequest<PreviewSlot>;

public sealed record ReleasePreviewSlotCommand(string Id) : IRequest<PreviewSlot>;

/// <summary>
/// It has no response type, so it goes through the untyped SendAsync and needs an
/// ICommandHandler&lt;DeletePreviewSlotCommand&gt;.
/// </summary>
public sealed record DeletePreviewSlotCommand(string Id);
