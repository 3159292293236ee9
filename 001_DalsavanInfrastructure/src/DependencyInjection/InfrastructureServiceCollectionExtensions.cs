using Dalsavan.Application.Affiliates;
using Dalsavan.Application.Backend;
using Dalsavan.Application.Featured;
using Dalsavan.Infrastructure.Backend;
using Dalsavan.Application.Accounts;
using Dalsavan.Application.Providers;
using Dalsavan.Application.Shell;
using Dalsavan.Infrastructure.Providers.Gog;
using Dalsavan.Infrastructure.Providers.Steam;
using Dalsavan.Infrastructure.Shell;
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

        // Library and providers
        services.AddSingleton<IExternalLinkService, ExternalLinkService>();
        services.AddSingleton<GogApiClient>();
        services.AddSingleton<IGameProvider, GogProvider>();
        services.AddSingleton<IProviderAccountConnector, GogAccountConnector>();
        services.AddSingleton<IGameProvider, SteamProvider>();

        // Metadata, prices and wishlist

        return services;
    }
}
