using Dalsavan.Application.Providers;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Application.Library;

/// <summary>
/// Turns one store's ownership of a merged game back into the ProviderGame its provider works on.
/// </summary>
internal static class OwnershipGames
{
    public static ProviderGame ToProviderGame(this GameOwnership ownership, Game game) => new(
        ownership.ProviderId,
        ownership.ProviderGameId,
        game.Title,
        game.Metadata.ReleaseYear,
        ownership.IsInstalled,
        ownership.InstallPath,
        ownership.Playtime,
        ownership.LastPlayed,
        ownership.LaunchTarget,
        ownership.IsDemo,
        game.Metadata.CoverUrl,
        game.Metadata.HeroUrl);

    /// <summary>
    /// The first ownership, in ownership order, that passes the filter and whose registered
    /// provider passes the capability check; ownerships with no registered provider are skipped.
    /// </summary>
    public static (GameOwnership Ownership, IGameProvider? Provider) FindProvider(
        this Game game,
        IGameProviderRegistry registry,
        Func<GameOwnership, bool> filter,
        Func<ProviderInfo, bool> capability)
        => game.Ownerships
            .Where(filter)
            .Select(ownership => (Ownership: ownership, Provider: registry.GetById(ownership.ProviderId)))
            .FirstOrDefault(pair => pair.Provider is not null && capability(pair.Provider.Info));
}
