using Microsoft.Extensions.DependencyInjection;

namespace Talvetro.Components;

public static class ServiceCollectionExtensions
{
    /// <summary>Registers the component kit's services (the per-circuit <see cref="ThemeInterop"/>).</summary>
    public static IServiceCollection AddTalvetroComponents(this IServiceCollection services)
    {
        services.AddScoped<ThemeInterop>();
        return services;
    }
}
