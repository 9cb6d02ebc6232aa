namespace Talvetro.Cqrs;

/// <summary>A handler for a command that returns no value.</summary>
/// <typeparam name="TCommand">The command this handles.</typeparam>
public interface ICommandHandler<TCommand>
{
    /// <summary>Executes the command.</summary>
    /// <param name="command">The request.</param>
    /// <param name="ct">Cancels a long-running operation.</param>
    Task HandleAsync(TCommand command, CancellationToken ct = default);
}

/// <summary>A handler for a command that returns a result.</summary>
/// <typeparam name="TCommand">The command this handles.</typeparam>
/// <typeparam name="TResult">The command's result.</typeparam>
public interface ICommandHandler<TCommand, TResult> where TCommand : IRequest<TResult>
{
    /// <summary>Executes the command and returns its result.</summary>
    /// <param name="command">The request.</param>
    /// <param name="ct">Cancels a long-running operation.</param>
    Task<TResult> HandleAsync(TCommand command, CancellationToken ct = default);
}
