/*
 * Unit tests for three infrastructure pieces: DownloadProgressParser reading single lines of tool
 * output, AffiliateLinkBuilder rewriting store URLs, and DemoPriceProvider's built-in quotes.
 * Expected byte counts use MiB for binary units, while MB in a line is read as decimal.
 */
using Dalsavan.Application.Affiliates;
using Dalsavan.Domain.Catalog;
using Dalsavan.Infrastructure.Affiliates;
using Dalsavan.Infrastructure.Demo;
using Dalsavan.Infrastructure.Providers;
using Xunit;

namespace Dalsavan.Tests.Lower;

public sealed class InfrastructureRulesTests
{
    /// <summary>
    /// An int constant that converts to long when used, so products such as 2048 * MiB are computed
    /// as long.
    /// </summary>
    private const long MiB = 1024 * 1024;

    /// <summary>
    /// Each line form fills only what it carries: the percent from Progress, downloaded bytes,
    /// total from Install size, and speed from the raw figure. From x / y the percent is derived,
    /// 512 MiB of 2 GiB giving 25, and 1,5 MB reads the comma as a decimal point. A leading
    /// Progress number beats the derived 50, and an explicit (42%) beats both.
    /// </summary>
    [Theory]
    [InlineData("[DLManager] INFO: = Progress: 25.00% (100/400), Running for 00:00:10", 25d, null, null, null)]
    [InlineData("[DLManager] INFO:  - Downloaded: 1.5 GiB, Written: 1.6 GiB", null, 1536 * MiB, null, null)]
    [InlineData("[cli] INFO: Install size: 2 GiB", null, null, 2048 * MiB, null)]
    [InlineData(" + Download\t- 12.5 MiB/s (raw) / 10 MiB/s (decompressed)", null, null, null, 12.5 * MiB)]
    [InlineData("512 MiB / 2 GiB", 25d, 512 * MiB, 2048 * MiB, null)]
    [InlineData("1,5 MB of 3 MB", 50d, 1_500_000L, 3_000_000L, null)]
    [InlineData("Progress: 50.5 1000/2000", 50.5, 1000L, 2000L, null)]
    [InlineData("Progress: 40 1000/2000 (42%)", 42d, 1000L, 2000L, null)]
    public void ProgressParser_ReadsEachLineForm(string line, double? percent, long? downloaded, long? total, double? speed) =>
        Assert.Equal(new DownloadProgressInfo(percent, downloaded, total, speed), DownloadProgressParser.TryParse(line));

    /// <summary>
    /// Lines with no progress form give null, not a record with every field empty.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("Verifying installed files...")]
    public void ProgressParser_IgnoresOtherLines(string line) =>
        Assert.Null(DownloadProgressParser.TryParse(line));

    /// <summary>
    /// Template mode puts the whole URL, percent-encoded, in place of {url}.
    /// </summary>
    [Fact]
    public void Affiliate_TemplateModeEscapesWholeUrl() =>
        Assert.Equal(
            "https://aff.test/r?u=https%3A%2F%2Fstore.test%2Fgame%3Fa%3D1",
            AffiliateLinkBuilder.Apply("https://store.test/game?a=1", Program("template", template: "https://aff.test/r?u={url}")));

    /// <summary>
    /// Parameter mode adds name=value once. An existing parameter with the same name, matched even
    /// in another case (REF), is removed and the code is appended at the end, while other
    /// parameters keep their order and encoding.
    /// </summary>
    [Theory]
    [InlineData("https://store.test/game", "https://store.test/game?ref=code")]
    [InlineData("https://store.test/game?a=1&REF=old&b=2", "https://store.test/game?a=1&b=2&ref=code")]
    [InlineData("https://store.test/search?term=Half%20Life", "https://store.test/search?term=Half%20Life&ref=code")]
    public void Affiliate_ParameterModeSetsCodeOnce(string url, string expected) =>
        Assert.Equal(expected, AffiliateLinkBuilder.Apply(url, Program("parameter", name: "ref", value: "code")));

    /// <summary>
    /// The URL comes back unchanged with no program, and with an empty, relative or ftp URL. It is
    /// also unchanged for a template without {url} or a parameter whose value is blank.
    /// </summary>
    [Theory]
    [InlineData("https://store.test/game", null)]
    [InlineData("", "parameter")]
    [InlineData("/game/relative", "parameter")]
    [InlineData("ftp://store.test/game", "parameter")]
    [InlineData("https://store.test/game", "template")]
    [InlineData("https://store.test/game", "blank-parameter")]
    public void Affiliate_ReturnsUrlUnchanged(string url, string? kind)
    {
        var program = kind switch
        {
            null => null,
            "template" => Program("template", template: "https://aff.test/r?u=missing"),
            "blank-parameter" => Program("parameter", name: "ref", value: " "),
            _ => Program("parameter", name: "ref", value: "code"),
        };

        Assert.Equal(url, AffiliateLinkBuilder.Apply(url, program));
    }

    [Fact]
    public async Task DemoPrices_DropEaAndUbisoftAndSetExpiry()
    {
        // Taken before the call, so the Steam expiry can be bounded between 3 days after this
        // moment and 3 days after the call returns.
        var before = DateTimeOffset.UtcNow;
        Game[] games =
        [
            new() { Id = "game_hk", Title = "hollow knight", MatchKey = "hollow knight" },
            new() { Id = "game_c", Title = "Celeste", MatchKey = "celeste" },
            new() { Id = "game_x", Title = "Unknown Game", MatchKey = "unknown game" },
        ];

        var quotes = await new DemoPriceProvider().GetQuotesAsync(games, TestContext.Current.CancellationToken);

        // Unknown Game gets no quote. Hollow Knight gets steam then gog, and Celeste gets epic, in
        // that order.
        Assert.Equal(["game_hk:steam", "game_hk:gog", "game_c:epic"], quotes.Select(quote => $"{quote.GameId}:{quote.Offer.StoreId}"));
        var steam = quotes[0].Offer;
        Assert.InRange(steam.EndsAt!.Value, before.AddDays(3), DateTimeOffset.UtcNow.AddDays(3));
        // Only the Steam quote has an expiry; the GOG quote has none.
        Assert.Null(quotes[1].Offer.EndsAt);
    }

    /// <summary>
    /// Only the mode and its parameter name, value or template vary. The store is always steam, and
    /// the last two fields stay empty.
    /// </summary>
    private static AffiliateProgram Program(string mode, string name = "", string value = "", string template = "") =>
        new("steam", mode, name, value, template, "", "");
}
