using Dalsavan.Application.Providers;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Infrastructure.Providers.Local;

/// <summary>
/// The games added by hand as a store of their own (id "local"): always connected, launched
/// directly.
/// </summary>
public sealed class LocalGameProvider(ILocalGameLibrary library) : GameProviderBase
{
    public override ProviderInfo Info { get; } = new(
        StoreIds.Local,
        "Jogos locais",
        "#64748B",
        IsDemo: false,
        IsConnected: true,
        ProviderCapabilities.Library | ProviderCapabilities.Launch);

    public override Task<IReadOnlyList<ProviderGame>> GetLibraryAsync(CancellationToken cancellationToken = default)
        => library.GetGamesAsync(cancellationToken);

    public override Task<ProviderActionResult> LaunchAsync(ProviderGame game, CancellationToken cancellationToken = default)
        => library.LaunchAsync(game, cancellationToken);
}
