/*
 * Checks the HowLongToBeat, Steam store, Steam media and localized description clients against the
 * shared StandIn class fixture, which supplies a service provider and a base Url. Tests resolve
 * each client from that provider and compare against fixed titles, ids and counts, including the
 * case where nothing matches.
 */
using Dalsavan.Application.Metadata;
using Dalsavan.Application.Steam;
using Dalsavan.Domain.Catalog;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dalsavan.Tests.Metadata;

[Collection("Environment")]
public sealed class MetadataClientTests(StandIn standIn) : IClassFixture<StandIn>
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets a fresh provider, while the
    /// StandIn fixture is shared across the class.
    /// </summary>
    private readonly ServiceProvider _services = standIn.Services();

    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    [Theory]
    [InlineData("The Witcher 3: Wild Hunt", 10270, 51.5)] // the search also finds "Blood and Wine", listed first
    [InlineData("Jogo Inexistente", null, null)]
    public async Task HowLongToBeat_gives_the_times_of_the_entry_with_the_title(string title, int? gameId, double? mainHours)
    {
        // The search can list another entry first; the service picks the one whose title matches,
        // giving id 10270 and 51.5 main hours. An unknown title gives null instead of an error.
        var times = await Get<IHltbMetadataService>().GetAsync(title, null, TestContext.Current.CancellationToken);

        Assert.Equal((gameId, mainHours), (times?.GameId, times?.MainHours));
    }

    [Fact]
    public async Task HowLongToBeat_failure_is_reported_readably()
    {
        // Points the HowLongToBeat URL at a path with nothing behind it. The failure surfaces as
        // HltbApiException, whose message names HowLongToBeat.
        Environment.SetEnvironmentVariable("DALSAVAN_HLTB_URL", standIn.Url + "/nowhere");

        var error = await Assert.ThrowsAsync<HltbApiException>(
            () => Get<IHltbMetadataService>().GetAsync("Hades", 2020, TestContext.Current.CancellationToken));
        Assert.Contains("HowLongToBeat", error.Message);
    }

    [Fact]
    public async Task Steam_store_finds_the_app_by_title_and_reads_its_details()
    {
        var store = Get<ISteamStoreMetadataService>();
        var cancel = TestContext.Current.CancellationToken;

        // Title search gives Celeste's app id, 504230. A title with no match gives null, while
        // asking for details of an unknown app id throws.
        var appId = await store.FindSteamAppIdAsync("Celeste", cancel);
        var metadata = await store.GetAsync(appId!.Value, cancel);

        Assert.Equal(504230, appId);
        Assert.Equal("Celeste", metadata.Name);
        Assert.Null(await store.FindSteamAppIdAsync("Jogo Inexistente", cancel));
        await Assert.ThrowsAsync<SteamWebApiException>(() => store.GetAsync(1, cancel));
    }

    [Fact]
    public async Task Steam_media_comes_from_the_owned_app_or_is_empty()
    {
        var media = Get<ISteamMediaService>();
        var cancel = TestContext.Current.CancellationToken;

        // Media is read through the game's steam ownership id, 367520. A game built without any
        // ownership yields empty lists instead of an error.
        var owned = await media.GetAsync(StandIn.Game("Hollow Knight (Steam)", new GameOwnership("steam", "367520", false)), cancel);
        var missing = await media.GetAsync(StandIn.Game("Jogo Inexistente"), cancel);

        Assert.Equal(3, owned.Screenshots.Count);
        Assert.Equal("Hollow Knight Trailer", Assert.Single(owned.Videos).Title);
        Assert.Empty(missing.Screenshots);
        Assert.Empty(missing.Videos);
    }

    /// <summary>
    /// When the target language has no text, English is returned and Language says en. No match
    /// gives null language, text and source.
    /// </summary>
    [Theory]
    [InlineData("Hades", "pt-BR", "pt-BR", "Desafie o deus")]
    [InlineData("Celeste", "pt-BR", "en", "Help Madeline")] // no Brazilian text: English, said so
    [InlineData("Jogo Inexistente", "pt-BR", null, null)]
    public async Task Localized_description_tells_its_language(string title, string target, string? language, string? start)
    {
        var description = await Get<ILocalizedDescriptionService>().GetAsync(StandIn.Game(title), target, TestContext.Current.CancellationToken);

        Assert.Equal(language, description.Language);
        // Compares only the opening characters. When start is null, Text is also null, so the ?.
        // stops before start!.Length is evaluated.
        Assert.Equal(start, description.Text?[..start!.Length]);
        Assert.Equal(start is null ? null : "Steam", description.Source);
    }
}
