/*
 * Unit tests for two application rules that need no services: FeaturedSlotMerger, which fills a
 * fixed number of featured slots from a server list and then a fallback list, and
 * GameMetadataOverlay, which stores per-game metadata edits and lays them over a game on Resolve.
 * Each overlay test builds the same game_1 through NewGame. Its own cover shows when the overlay's
 * artwork wins.
 */
using Dalsavan.Application.Featured;
using Dalsavan.Application.Metadata;
using Dalsavan.Domain.Catalog;
using Xunit;

namespace Dalsavan.Tests.Lower;

public sealed class ApplicationRulesTests
{
    [Theory]
    [InlineData("A,a,B", "C,D", 3, "A,B,C")]
    [InlineData("A, ,B", "b,C", 5, "A,B,C")]
    [InlineData("A", "B", 0, "")]
    public void FeaturedSlotMerger_FillsServerFirstWithoutDuplicates(string server, string fallback, int slots, string expected)
    {
        // Empty text gives no items, since splitting an empty string would give one empty item.
        static string[] Split(string text) => text.Length == 0 ? [] : text.Split(',');

        // Traced case: 3 slots, server A,a,B, fallback C,D. A is taken, a counts as a duplicate of
        // A, B is taken, and C fills the third slot, leaving D out. A blank entry trims to an
        // empty key and is skipped, and 0 slots gives an empty result.
        var merged = FeaturedSlotMerger.Merge(Split(server), Split(fallback), slots, key => key.Trim());

        // Duplicates keep the server list's spelling, as with B over b.
        Assert.Equal(Split(expected), merged);
    }

    [Fact]
    public void Overlay_WithoutEntry_ReturnsGameAsIs()
    {
        var overlay = new GameMetadataOverlay();
        var game = NewGame();

        // With no entry, Get returns null and Resolve returns the very same instance.
        Assert.Null(overlay.Get(game.Id));
        Assert.Same(game, overlay.Resolve(game));
    }

    [Fact]
    public void Overlay_ApplyMergesEntriesAndRaisesCombined()
    {
        var overlay = new GameMetadataOverlay();
        GameMetadataChangedEventArgs? raised = null;
        overlay.Changed += (_, args) => raised = args;

        // Two applies for one id merge. The second Summary replaces the first, while Developer,
        // absent in the second, survives. Changed carries the merged result.
        overlay.Apply("game_1", new GameMetadata { Title = "x", Summary = "first", Developer = "Dev" });
        overlay.Apply("game_1", new GameMetadata { Title = "x", Summary = "second" });

        Assert.Equal(("second", "Dev"), (raised?.Metadata.Summary, raised?.Metadata.Developer));
        Assert.Equal("second", overlay.Resolve(NewGame()).Metadata.Summary);
    }

    [Fact]
    public void Overlay_KeepsGameArtworkUnlessReplaceWasAsked()
    {
        var overlay = new GameMetadataOverlay();
        overlay.Apply("game_1", new GameMetadata { Title = "x", CoverUrl = "overlay-cover" });

        // By default Resolve keeps the game's own cover. Passing preserveArtwork: false lets the
        // overlay cover through.
        Assert.Equal("own-cover", overlay.Resolve(NewGame()).Metadata.CoverUrl);
        Assert.Equal("overlay-cover", overlay.Resolve(NewGame(), preserveArtwork: false).Metadata.CoverUrl);

        // Applying with replaceArtwork: true makes later default resolves use the overlay cover,
        // and a later apply without the flag does not undo that.
        overlay.Apply("game_1", new GameMetadata { Title = "x" }, replaceArtwork: true);
        overlay.Apply("game_1", new GameMetadata { Title = "x", Summary = "later" });

        var resolved = overlay.Resolve(NewGame());
        // The overlay title x never replaces the game's own title Game.
        Assert.Equal(("overlay-cover", "Game"), (resolved.Metadata.CoverUrl, resolved.Metadata.Title));
    }

    private static Game NewGame() => new()
    {
        Id = "game_1",
        Title = "Game",
        MatchKey = "game",
        Metadata = new GameMetadata { Title = "Game", CoverUrl = "own-cover" },
    };
}
