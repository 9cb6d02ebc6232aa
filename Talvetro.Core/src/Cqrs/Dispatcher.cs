/*
 * Caches, once per request type, a runner that resolves the handler from the scoped provider and
 * calls it with typed arguments. The typed SendAsync tries a command handler first, then a query
 * handler; the untyped overload needs an ICommandHandler<T> for the command's runtime type.
 * Runners hold no state, so one static cache serves every dispatcher and every scope.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;

namespace Talvetro.Cqrs;

/// <summary>
/// Routes each request to the handler registered for its runtime type. Handlers are called
/// through small closed-generic runners rather than reflection, so whatever a handler throws
/// reaches the caller as it was thrown.
/// </summary>
public sealed class Dispatcher(IServiceProvider services) : IDispatcher
{
    /// <summary>
    /// Keyed by the request's runtime type and its response type; a null response marks a command
    /// with no result, so one request type can hold both kinds of runner without a clash.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type Request, Type? Response), object> Runners = new();

    /// <summary>Runs the command handler for the request's type, else its query handler.</summary>
    public Task<TResponse> SendAsync<TResponse>(IRequest<TResponse> request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The runner is built from the runtime type, not the declared one, so the handler lookup
        // matches the concrete record. Under a race GetOrAdd may build two runners, but only one
        // is kept.
        var runner = (RequestRunner<TResponse>)Runners.GetOrAdd((request.GetType(), typeof(TResponse)),
            static key => Activator.CreateInstance(typeof(RequestRunner<,>).MakeGenericType(key.Request, key.Response!))!);
        return runner.RunAsync(services, request, ct);
    }

    /// <summary>Runs the <see cref="ICommandHandler{TCommand}"/> for the command's type.</summary>
    public Task SendAsync(object command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);
        var runner = (CommandRunner)Runners.GetOrAdd((command.GetType(), null),
            static key => Activator.CreateInstance(typeof(CommandRunner<>).MakeGenericType(key.Request))!);
        return runner.RunAsync(services, command, ct);
    }

    private static InvalidOperationException NoHandler(Type request) =>
        new($"No handler is registered for {request.FullName}.");

    private abstract class RequestRunner<TResponse>
    {
        public abstract Task<TResponse> RunAsync(IServiceProvider services, IRequest<TResponse> request, CancellationToken ct);
    }

    private sealed class RequestRunner<TRequest, TResponse> : RequestRunner<TResponse>
        where TRequest : IRequest<TResponse>
    {
        public override Task<TResponse> RunAsync(IServiceProvider services, IRequest<TResponse> request, CancellationToken ct)
        {
            // When a command handler and a query handler are both registered for the same request
            // and response, the command handler wins.
            if (services.GetService<ICommandHandler<TRequest, TResponse>>() is { } commandHandler)
                return commandHandler.HandleAsync((TRequest)request, ct);
            if (services.GetService<IQueryHandler<TRequest, TResponse>>() is { } queryHandler)
                return queryHandler.HandleAsync((TRequest)request, ct);
            throw NoHandler(typeof(TRequest));
        }
    }

    private abstract class CommandRunner
    {
        public abstract Task RunAsync(IServiceProvider services, object command, CancellationToken ct);
    }

    private sealed class CommandRunner<TCommand> : CommandRunner
    {
        /// <summary>
        /// The cast cannot fail, because the runner was chosen from the command's own runtime type.
        /// </summary>
        public override Task RunAsync(IServiceProvider services, object command, CancellationToken ct) =>
            (services.GetService<ICommandHandler<TCommand>>() ?? throw NoHandler(typeof(TCommand))).HandleAsync((TCommand)command, ct);
    }
}
