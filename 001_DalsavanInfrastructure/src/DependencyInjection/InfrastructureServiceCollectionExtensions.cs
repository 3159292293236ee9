using Dalsavan.Application.Affiliates;
using Dalsavan.Application.Backend;
using Dalsavan.Application.Featured;
using Dalsavan.Infrastructure.Backend;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavan.Infrastructure;

/// <summary>
/// Registers the infrastructure services the desktop program resolves.
/// </summary>
public static class InfrastructureServiceCollectionExtensions
{
    public static IServiceCollection AddDalsavanInfrastructure(this IServiceCollection services)
    {
        // Backend
        services.AddSingleton<IBackendTokenStore, BackendTokenStore>();
        services.AddSingleton<IFeaturedService, BackendFeaturedService>();
        services.AddSingleton<IAffiliateService, BackendAffiliateService>();
        services.AddSingleton<IBackendAccountService, BackendAccountService>();
        services.AddSingleton<IBackendConnectionService, BackendConnectionService>();

        // Library and providers

        // Metadata, prices and wishlist

        return services;
    }
}
