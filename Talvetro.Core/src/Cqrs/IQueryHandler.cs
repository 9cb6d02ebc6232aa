namespace Talvetro.Cqrs;

/// <summary>A handler for a query that returns a result.</summary>
/// <typeparam name="TQuery">The query this handles.</typeparam>
/// <typeparam name="TResult">The query's result.</typeparam>
public interface IQueryHandler<TQuery, TResult> where TQuery : IRequest<TResult>
{
    /// <summary>Runs the query and returns its result.</summary>
    /// <param name="query">The request.</param>
    /// <param name="ct">Cancels a long-running operation.</param>
    Task<TResult> HandleAsync(TQuery query, CancellationToken ct = default);
}
