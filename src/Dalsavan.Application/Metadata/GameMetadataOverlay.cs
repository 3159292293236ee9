/*
 * Keeps per-game metadata supplements in memory and layers them onto catalog games. Apply combines
 * each new supplement with the one already stored for that id via GameMetadataMerge.Merge and
 * raises Changed with the combined result. Resolve returns the input game untouched when nothing
 * is stored, otherwise a copy whose metadata is merged with the stored supplement. The
 * replace-artwork flag only accumulates: once set for an id, later Apply calls cannot clear it.
 */
using System.Collections.Concurrent;

using Dalsavan.Domain.Catalog;

namespace Dalsavan.Application.Metadata;

public sealed class GameMetadataOverlay : IGameMetadataOverlay
{
    /// <summary>
    /// Ordinal comparison, so ids differing only in case are separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, OverlayEntry> _metadata
        = new(StringComparer.Ordinal);

    public event EventHandler<GameMetadataChangedEventArgs>? Changed;

    public GameMetadata? Get(string gameId)
        => _metadata.GetValueOrDefault(gameId)?.Metadata;

    public Game Resolve(Game game, bool preserveArtwork = true)
    {
        OverlayEntry? entry = _metadata.GetValueOrDefault(game.Id);
        GameMetadata? supplement = entry?.Metadata;

        if (supplement is null)
        {
            return game;
        }

        // The merge flag is true only when the caller asks to preserve artwork and no Apply for
        // this id requested replacement; preserveArtwork true with ReplaceArtwork true passes
        // false.
        return new Game
        {
            Id = game.Id,
            Title = game.Title,
            MatchKey = game.MatchKey,
            Metadata = GameMetadataMerge.Merge(
                game.Metadata,
                supplement,
                preserveArtwork && entry?.ReplaceArtwork != true),
            Ownerships = game.Ownerships,
            Offers = game.Offers
        };
    }

    public void Apply(
        string gameId,
        GameMetadata metadata,
        bool replaceArtwork = false)
    {
        // AddOrUpdate may run its delegates more than once under contention, so they only build
        // entries; the event is raised afterwards from the entry actually returned.
        OverlayEntry combined = _metadata.AddOrUpdate(
            gameId,
            _ => new OverlayEntry(metadata, replaceArtwork),
            (_, existing) => new OverlayEntry(
                GameMetadataMerge.Merge(
                    existing.Metadata,
                    metadata,
                    false),
                existing.ReplaceArtwork || replaceArtwork));

        // Handlers run synchronously on the calling thread and receive the accumulated metadata,
        // not just this call's argument.
        Changed?.Invoke(
            this,
            new GameMetadataChangedEventArgs(
                gameId,
                combined.Metadata,
                combined.ReplaceArtwork));
    }

    private sealed record OverlayEntry(
        GameMetadata Metadata,
        bool ReplaceArtwork);
}

public sealed record GameMetadataChangedEventArgs(
    string GameId,
    GameMetadata Metadata,
    bool ReplaceArtwork = false);
