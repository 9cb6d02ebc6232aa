namespace Talvetro.Cqrs;

/// <summary>Marks a command or query whose handler returns a <typeparamref name="TResponse"/>.</summary>
/// <typeparam name="TResponse">The result the handler returns.</typeparam>
public interface IRequest<TResponse>;
