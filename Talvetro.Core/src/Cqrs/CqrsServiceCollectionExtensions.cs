using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Talvetro.Cqrs;

public static class CqrsServiceCollectionExtensions
{
    private static readonly Type[] HandlerInterfaces = [typeof(ICommandHandler<>), typeof(ICommandHandler<,>), typeof(IQueryHandler<,>)];

    /// <summary>
    /// Registers every command and query handler the assemblies hold (transient), and the
    /// <see cref="IDispatcher"/> (scoped, so handlers resolve in the circuit or request scope).
    /// </summary>
    public static IServiceCollection AddCqrs(this IServiceCollection services, params Assembly[] assemblies)
    {
        foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
        {
            if (!type.IsClass || type.IsAbstract || type.IsGenericTypeDefinition) continue;
            foreach (var handlerInterface in type.GetInterfaces())
            {
                if (handlerInterface.IsGenericType && HandlerInterfaces.Contains(handlerInterface.GetGenericTypeDefinition()))
                    services.AddTransient(handlerInterface, type);
            }
        }
        services.TryAddScoped<IDispatcher, Dispatcher>();
        return services;
    }
}
