namespace Talvetro.Cqrs;

/// <summary>Routes requests to their handlers.</summary>
public interface IDispatcher
{
    /// <summary>Sends a command with a <typeparamref name="TResponse"/> result or a query, returning its result.</summary>
    Task<TResponse> SendAsync<TResponse>(IRequest<TResponse> request, CancellationToken ct = default);

    /// <summary>Sends a command that returns no value.</summary>
    Task SendAsync(object command, CancellationToken ct = default);
}
