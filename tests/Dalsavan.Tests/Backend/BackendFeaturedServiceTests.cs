/*
 * Tests the featured-slide client's per-locale caching and its fallback to a cache file on disk
 * when the backend cannot be reached.
 */
using System.Text.Json;
using Dalsavan.Application.Featured;
using Dalsavan.Infrastructure.Backend;
using Dalsavan.Infrastructure.Platform;
using Xunit;

namespace Dalsavan.Tests.Backend;

[Collection("Environment")]
public sealed class BackendFeaturedServiceTests
{
    [Fact]
    public async Task SlidesAreCachedPerLocale()
    {
        await using var standIn = await BackendStandIn.StartAsync();
        var featured = new BackendFeaturedService(new BackendTokenStore());
        var ct = TestContext.Current.CancellationToken;

        Assert.Equal("The Witcher 3 at 80% off", (await featured.GetSlidesAsync("en", ct))[0].Title);
        Assert.Equal("The Witcher 3 com 80% de desconto", (await featured.GetSlidesAsync("pt-BR", ct))[0].Title);

        await standIn.StopAsync();
        // The server is stopped, so this title can only come from the pt-BR slides fetched
        // earlier; the padded, mixed-case locale still finds them, so locales are matched after
        // trimming and without regard to case.
        Assert.Equal("The Witcher 3 com 80% de desconto", (await featured.GetSlidesAsync(" PT-br ", ct))[0].Title);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task StaleCacheFileIsUsedWhenTheBackendCannotBeReached(bool forceRefresh)
    {
        await using var standIn = await BackendStandIn.StartAsync();
        // The API address is moved to an unreachable port, and a cache file saved three hours ago
        // is written with the web (camelCase) JSON options. With forceRefresh both false and true,
        // the service must still return that one stale slide.
        Environment.SetEnvironmentVariable("DALSAVAN_API_URL", "http://127.0.0.1:1");
        var old = new FeaturedSlide(Guid.NewGuid(), "event", "Antigo", "", null, null, "#000000", null, null, null, null, null, null);
        Directory.CreateDirectory(AppDataPaths.CacheRoot);
        await File.WriteAllTextAsync(AppDataPaths.FeaturedCache, JsonSerializer.Serialize(
            new { SavedAt = DateTimeOffset.UtcNow.AddHours(-3), Locale = "pt-BR", Slides = new[] { old } },
            new JsonSerializerOptions(JsonSerializerDefaults.Web)), TestContext.Current.CancellationToken);

        var slides = await new BackendFeaturedService(new BackendTokenStore())
            .GetSlidesAsync("pt-BR", forceRefresh, TestContext.Current.CancellationToken);

        Assert.Equal("Antigo", Assert.Single(slides).Title);
    }
}
