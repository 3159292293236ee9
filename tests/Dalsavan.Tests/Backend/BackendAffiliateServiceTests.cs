using Dalsavan.Infrastructure.Backend;
using Xunit;

namespace Dalsavan.Tests.Backend;

[Collection("Environment")]
public sealed class BackendAffiliateServiceTests
{
    /// <summary>
    /// Store ids match whatever their case. "GOG" finds "gog", and "epic" finds "Epic". Steam has
    /// no program, so the lookup yields null.
    /// </summary>
    [Theory]
    [InlineData("GOG", "gog")]
    [InlineData("epic", "Epic")]
    [InlineData("steam", null)]
    public async Task ProgramsAreFoundIgnoringCase(string storeId, string? expected)
    {
        await using var standIn = await BackendStandIn.StartAsync();

        var program = await new BackendAffiliateService().GetAsync(storeId, TestContext.Current.CancellationToken);

        Assert.Equal(expected, program?.StoreId);
    }
}
