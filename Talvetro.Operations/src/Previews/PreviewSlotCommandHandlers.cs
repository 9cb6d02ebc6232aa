/*
 * Each handler forwards one preview-slot change to the preview store and returns the slot the
 * store gives back. Delete is the exception and returns nothing. Every handler rejects a null
 * command before it touches the store.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Previews;

public sealed class AddPreviewSlotCommandHandler(IPreviewStore previews) : ICommandHandler<AddPreviewSlotCommand, PreviewSlot>
{
    public Task<PreviewSlot> HandleAsync(AddPreviewSlotCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // No field of the command is passed on; the store's AddAuto alone decides the new slot.
        return Task.FromResult(previews.AddAuto());
    }
}

public sealed class SavePreviewSlotCommandHandler(IPreviewStore previews) : ICommandHandler<SavePreviewSlotCommand, PreviewSlot>
{
    public Task<PreviewSlot> HandleAsync(SavePreviewSlotCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The slot in the command goes to the store as given. The caller receives the store's
        // returned slot, not the one it sent.
        return Task.FromResult(previews.Save(command.Slot));
    }
}

public sealed class BindPreviewSlotCommandHandler(IPreviewStore previews) : ICommandHandler<BindPreviewSlotCommand, PreviewSlot>
{
    public Task<PreviewSlot> HandleAsync(BindPreviewSlotCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The slot id, folder and port go to the store together, and the result is whatever slot
        // Bind returns.
        return Task.FromResult(previews.Bind(command.Id, command.Folder, command.Port));
    }
}

public sealed class ReleasePreviewSlotCommandHandler(IPreviewStore previews) : ICommandHandler<ReleasePreviewSlotCommand, PreviewSlot>
{
    public Task<PreviewSlot> HandleAsync(ReleasePreviewSlotCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Release takes only the id; the caller gets back the slot as the store leaves it.
        return Task.FromResult(previews.Release(command.Id));
    }
}

public sealed class DeletePreviewSlotCommandHandler(IPreviewStore previews) : ICommandHandler<DeletePreviewSlotCommand>
{
    public Task HandleAsync(DeletePreviewSlotCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The task completes as soon as Remove returns; no slot comes back to the caller.
        previews.Remove(command.Id);
        return Task.CompletedTask;
    }
}
