/*
 * An overlay that gets, resolves and applies GameMetadata by game id with a Changed event, and a
 * named provider that fetches metadata by title and optional release year.
 */
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Application.Metadata;

public interface IGameMetadataOverlay
{
    event EventHandler<GameMetadataChangedEventArgs>? Changed;

    GameMetadata Get(string gameId);
    Game Resolve(Game game, bool preserveArtwork = true);
    void Apply(string gameId, GameMetadata metadata, bool replaceArtwork = false);
}

public interface IGameMetadataProvider
{
    string Name { get; }

    Task<GameMetadata> GetAsync(string title, int? releaseYear, CancellationToken cancellationToken = default);
}
