/*
 * Registers every infrastructure service as a singleton for the desktop program's container.
 * Concrete classes that serve several interfaces are registered once and then exposed through
 * factory lambdas. This way all of those interfaces resolve to one shared instance. Interfaces
 * registered more than once, such as game providers, account connectors and price providers, are
 * meant to be resolved as collections. The metadata overlay is added only when no registration for
 * it exists yet.
 */
using Dalsavan.Application.Accounts;
using Dalsavan.Application.Affiliates;
using Dalsavan.Application.Backend;
using Dalsavan.Application.Featured;
using Dalsavan.Application.Library;
using Dalsavan.Application.Metadata;
using Dalsavan.Application.Pricing;
using Dalsavan.Application.Providers;
using Dalsavan.Application.Steam;
using Dalsavan.Application.Wishlist;
using Dalsavan.Infrastructure.Backend;
using Dalsavan.Infrastructure.Demo;
using Dalsavan.Infrastructure.Library;
using Dalsavan.Infrastructure.Metadata;
using Dalsavan.Infrastructure.Pricing;
using Dalsavan.Infrastructure.Processes;
using Dalsavan.Infrastructure.Providers.Amazon;
using Dalsavan.Infrastructure.Providers.Epic;
using Dalsavan.Infrastructure.Providers.Local;
using Dalsavan.Infrastructure.Providers;
using Dalsavan.Infrastructure.Wishlist;
using Dalsavan.Application.Shell;
using Dalsavan.Infrastructure.Providers.Gog;
using Dalsavan.Infrastructure.Providers.Steam;
using Dalsavan.Infrastructure.Shell;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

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
        // Featured, affiliate, account and connection services all share one lifetime with the
        // token store, so a guest token saved once is used by every later call.
        services.AddSingleton<IFeaturedService, BackendFeaturedService>();
        services.AddSingleton<IAffiliateService, BackendAffiliateService>();
        services.AddSingleton<IBackendAccountService, BackendAccountService>();
        services.AddSingleton<IBackendConnectionService, BackendConnectionService>();

        // Library and providers
        services.AddSingleton<IProcessRunner, ProcessRunner>();
        services.AddSingleton<ILocalGameLibrary, LocalGameLibrary>();
        services.AddSingleton<ILibraryCache, JsonLibraryCache>();
        services.AddSingleton<NileLocator>();
        services.AddSingleton<EpicProvider>();
        services.AddSingleton<AmazonProvider>();
        // Factories hand back the already-registered Epic instance, rather than building a second
        // one, when a provider is requested.
        services.AddSingleton<IGameProvider>(provider => provider.GetRequiredService<EpicProvider>());
        services.AddSingleton<IGameProvider>(provider => provider.GetRequiredService<AmazonProvider>());
        services.AddSingleton<IExternalLinkService, ExternalLinkService>();
        services.AddSingleton<GogApiClient>();
        // Together with the entries above and below, resolving all IGameProvider services yields
        // Epic, Amazon, GOG, Steam, then Local in this order. Resolving a single IGameProvider
        // gives the last one registered.
        services.AddSingleton<IGameProvider, GogProvider>();
        services.AddSingleton<IProviderAccountConnector, GogAccountConnector>();
        services.AddSingleton<IGameProvider, SteamProvider>();
        services.AddSingleton<IGameProvider, LocalGameProvider>();
        // Epic and Amazon also act as account connectors through the same instances used as
        // providers, alongside the GOG connector.
        services.AddSingleton<IProviderAccountConnector>(provider => provider.GetRequiredService<EpicProvider>());
        services.AddSingleton<IProviderAccountConnector>(provider => provider.GetRequiredService<AmazonProvider>());
        // Registered after all providers and connectors it may enumerate; the container resolves
        // lazily, so order here does not limit what it receives.
        services.AddSingleton<IGameProviderRegistry, GameProviderRegistry>();
        services.AddSingleton<LibraryService>();
        services.AddSingleton<GameInstallService>();
        services.AddSingleton<GameLaunchService>();
        services.AddSingleton<GameUninstallService>();

        // Metadata, prices and wishlist
        services.AddSingleton<IIgdbMetadataService, BackendIgdbMetadataService>();
        services.AddSingleton<IHltbMetadataService, HltbMetadataService>();
        services.AddSingleton<SteamStoreClient>();
        // One SteamStoreClient serves store metadata, media and localized descriptions, so any
        // state it keeps is shared by all three.
        services.AddSingleton<ISteamStoreMetadataService>(provider => provider.GetRequiredService<SteamStoreClient>());
        services.AddSingleton<ISteamMediaService>(provider => provider.GetRequiredService<SteamStoreClient>());
        services.AddSingleton<ILocalizedDescriptionService>(provider => provider.GetRequiredService<SteamStoreClient>());
        services.AddSingleton<IRegionSettingsStore, RegionSettingsStore>();
        services.AddSingleton<BackendPriceService>();
        // The price service and the price-history service resolve to the same BackendPriceService.
        services.AddSingleton<IGamePriceService>(provider => provider.GetRequiredService<BackendPriceService>());
        services.AddSingleton<IPriceHistoryService>(provider => provider.GetRequiredService<BackendPriceService>());
        // Both price providers are kept, so an enumeration returns the demo provider first, then
        // the backend one.
        services.AddSingleton<IPriceProvider, DemoPriceProvider>();
        services.AddSingleton<IPriceProvider, BackendPriceProvider>();
        services.AddSingleton<IPromotionService, PromotionService>();
        services.AddSingleton<IStoreLinkResolver, StoreLinkResolver>();
        services.AddSingleton<IWishlistRepository, JsonWishlistRepository>();

        // Metadata fetched while the program runs (e.g. a Library card's hover prefetch), read by the pages
        services.TryAddSingleton<IGameMetadataOverlay, GameMetadataOverlay>();

        // Returns the same collection so registrations can be chained.
        return services;
    }
}
