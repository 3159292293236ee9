/*
 * Unit tests for pure catalog rules: how titles become match keys and ids, how two metadata
 * records merge, and how offers, ownerships and related titles are ranked. The helpers at the end
 * build minimal records, so each case sets only the fields it tests.
 */
using Dalsavan.Domain.Catalog;
using Xunit;

namespace Dalsavan.Tests.Lower;

public sealed class DomainRulesTests
{
    /// <summary>
    /// Keys are lowercased and stripped of accents and symbols, &amp; becomes and, and punctuation
    /// goes. Edition tails such as Game of the Year Edition, Director's Cut and Remastered are cut.
    /// A blank title gives an empty key.
    /// </summary>
    [Theory]
    [InlineData("Pokémon & Friends™", "pokemon and friends")]
    [InlineData("The Witcher 3: Wild Hunt – Game of the Year Edition", "the witcher 3 wild hunt")]
    [InlineData("Death Stranding Director's Cut", "death stranding")]
    [InlineData("Alpha Remastered", "alpha")]
    [InlineData("Ultimate Chicken Horse", "ultimate chicken horse")]
    [InlineData("   ", "")]
    public void CreateKey_NormalizesAndCutsEditionWords(string title, string key) =>
        Assert.Equal(key, GameIdentity.CreateKey(title));

    /// <summary>
    /// Unlike CreateKey, the addon key keeps edition words such as Deluxe, while still dropping the
    /// colon and the ® sign.
    /// </summary>
    [Fact]
    public void CreateAddonKey_KeepsEditionWords() =>
        Assert.Equal("alpha deluxe pack", GameIdentity.CreateAddonKey("Alpha: Deluxe Pack®"));

    [Fact]
    public void CreateId_IsStableHashOfKey()
    {
        // The id is game_ followed by 16 lowercase hex digits.
        var id = GameIdentity.CreateId("Alpha");
        Assert.Matches("^game_[0-9a-f]{16}$", id);
        // The id is computed from the key, so ALPHA Remastered, whose key is alpha, gets the same
        // id as Alpha.
        Assert.Equal(id, GameIdentity.CreateId("ALPHA Remastered"));
        Assert.NotEqual(id, GameIdentity.CreateId("Beta"));
    }

    [Fact]
    public void Merge_UpdateFillsWithoutClearingAndKeepsTitleAndAccent()
    {
        var baseMetadata = new GameMetadata
        {
            Title = "Base", AccentColor = "#111", Summary = "base summary", Developer = "Dev",
            Genres = ["A", "B", "C"], Platforms = ["Windows"], CoverUrl = "base-cover", MetadataSource = "IGDB",
        };
        var update = new GameMetadata
        {
            Title = "Other", AccentColor = "#222", Summary = "  ", Publisher = "Pub", ReleaseYear = 2020,
            Genres = ["D"], CoverUrl = "new-cover", HeroUrl = "new-hero", MetadataSource = " ",
        };

        // Traced: Title and AccentColor stay from the base, and the blank Summary does not clear
        // the base one. Developer, absent in the update, stays, while Publisher and ReleaseYear
        // fill in. A non-empty Genres list replaces the base list rather than adding to it, and
        // the blank MetadataSource is ignored.
        var merged = GameMetadataMerge.Merge(baseMetadata, update);

        Assert.Equal(("Base", "#111", "base summary", "Dev", "Pub", 2020), (merged.Title, merged.AccentColor, merged.Summary, merged.Developer, merged.Publisher, merged.ReleaseYear));
        Assert.Equal(["D"], merged.Genres);
        Assert.Equal(["Windows"], merged.Platforms);
        Assert.Equal(("new-cover", "new-hero", "IGDB"), (merged.CoverUrl, merged.HeroUrl, merged.MetadataSource));

        // With preserveBaseArtwork the base cover wins, but the hero, which the base lacks, is
        // still taken from the update.
        var preserved = GameMetadataMerge.Merge(baseMetadata, update, preserveBaseArtwork: true);
        Assert.Equal(("base-cover", "new-hero"), (preserved.CoverUrl, preserved.HeroUrl));
    }

    /// <summary>
    /// Percent is the share taken off the original. For example, (39.99 − 19.99) / 39.99 ≈ 50.01%
    /// is reported as 50, and 2.50 / 10 is 25. A price at or above the original, or an original of
    /// 0, is not discounted and gives 0.
    /// </summary>
    [Theory]
    [InlineData(19.99, 39.99, true, 50)]
    [InlineData(7.50, 10.00, true, 25)]
    [InlineData(10.00, 10.00, false, 0)]
    [InlineData(12.00, 10.00, false, 0)]
    [InlineData(5.00, 0.00, false, 0)]
    public void StoreOffer_Discount(decimal price, decimal original, bool discounted, int percent)
    {
        var offer = new StoreOffer("steam", price, original, "BRL");
        Assert.Equal((discounted, percent), (offer.IsDiscounted, offer.DiscountPercent));
    }

    [Fact]
    public void BestOffer_IsCheapestPositivePrice()
    {
        // Zero and negative prices are skipped and the lowest of the rest wins, so gog at 15 beats
        // steam at 20. With only a free offer there is no best offer.
        Assert.Equal("gog", NewGame(offers: [Offer("free", 0m), Offer("steam", 20m), Offer("gog", 15m), Offer("bad", -1m)]).BestOffer?.StoreId);
        Assert.Null(NewGame(offers: [Offer("free", 0m)]).BestOffer);
    }

    [Fact]
    public void PrimaryOwnership_PrefersInstalledThenNonDemoThenProviderId()
    {
        // Installed outranks the demo flag, so the installed steam demo beats the uninstalled epic
        // game. Among uninstalled ownerships non-demo wins, and ties go by provider id, gog before
        // steam.
        Assert.Equal("steam", NewGame([Own("epic", demo: false), Own("steam", installed: true, demo: true)]).PrimaryOwnership?.ProviderId);
        Assert.Equal("gog", NewGame([Own("epic", demo: true), Own("gog"), Own("steam")]).PrimaryOwnership?.ProviderId);
        // A game with no ownerships has no primary one.
        Assert.Null(NewGame().PrimaryOwnership);
    }

    [Fact]
    public void RelatedOrder_RuntimeToolAddonThenNewestThenTitle()
    {
        RelatedGameInfo[] items =
        [
            Related("Soundtrack", "soundtrack", 2021),
            Related("Dlc", "dlc_addon", 2023),
            Related("Editor", "mod", 2019),
            Related("Undated", "main_game", null),
            Related("beta", "main_game", 2018),
            Related("Alpha", "main_game", 2018),
            Related("Standalone", "standalone_expansion", 2022),
        ];

        var ordered = RelatedGameInfoOrder.ForDisplay(items).Select(item => item.Title);

        // Expected order: the standalone expansion and the main games first, then the mod, the DLC
        // and the soundtrack. Within the first group newer years come first, the undated entry
        // follows the dated ones, and the two 2018 entries fall to title order, Alpha before beta.
        Assert.Equal(["Standalone", "Alpha", "beta", "Undated", "Editor", "Dlc", "Soundtrack"], ordered);
    }

    /// <summary>
    /// Only title, release date and type vary. A year becomes 1 January of that year, and null
    /// gives no date.
    /// </summary>
    private static RelatedGameInfo Related(string title, string type, int? year) =>
        new(1, title, null, year is null ? null : new DateOnly(year.Value, 1, 1), type);

    /// <summary>
    /// The original price is fixed at 50, so only the price decides the ranking.
    /// </summary>
    private static StoreOffer Offer(string store, decimal price) => new(store, price, 50m, "BRL");

    /// <summary>
    /// The provider id is repeated in the ownership's game id to keep the values distinct.
    /// </summary>
    private static GameOwnership Own(string provider, bool installed = false, bool demo = false) =>
        new(provider, "id-" + provider, installed, IsDemo: demo);

    private static Game NewGame(IReadOnlyList<GameOwnership>? ownerships = null, IReadOnlyList<StoreOffer>? offers = null) =>
        new() { Id = "game_1", Title = "Game", MatchKey = "game", Ownerships = ownerships ?? [], Offers = offers ?? [] };
}
