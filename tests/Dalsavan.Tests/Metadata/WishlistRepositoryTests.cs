/*
 * Checks that removing a wishlist item only moves it to the ignored list and that both lists
 * persist: each step builds a fresh service provider over the same "wishlist" data folder, so a
 * later repository sees only what an earlier one saved. The removed item keeps its target price
 * and gains an ignored time, and restoring it returns it to the wishlist.
 */
using Dalsavan.Application.Wishlist;
using Dalsavan.Domain.Wishlist;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dalsavan.Tests.Metadata;

/// <summary>
/// StandIn.Services sets process-wide environment variables, and xUnit runs tests of one named
/// collection one after another.
/// </summary>
[Collection("Environment")]
public sealed class WishlistRepositoryTests(StandIn standIn) : IClassFixture<StandIn>
{
    [Fact]
    public async Task Removed_items_are_ignored_restored_and_kept_across_instances()
    {
        var cancel = TestContext.Current.CancellationToken;
        var first = standIn.Services("wishlist").GetRequiredService<IWishlistRepository>();
        await first.AddAsync(new WishlistItem { GameId = "hades", Title = "Hades", TargetPrice = 30m }, cancel);
        await first.AddAsync(new WishlistItem { GameId = "celeste", Title = "Celeste" }, cancel);

        await first.RemoveAsync("hades", cancel);

        // A new instance rather than reusing first, so these checks read the saved state.
        var second = standIn.Services("wishlist").GetRequiredService<IWishlistRepository>();
        Assert.Equal("celeste", Assert.Single(await second.GetAllAsync(cancel)).GameId);
        var ignored = Assert.Single(await second.GetIgnoredAsync(cancel));
        Assert.Equal(("hades", 30m), (ignored.GameId, ignored.TargetPrice!.Value));
        Assert.NotNull(ignored.IgnoredAt);
        Assert.False(await second.ContainsAsync("hades", cancel));

        await second.RestoreAsync("hades", cancel);

        var third = standIn.Services("wishlist").GetRequiredService<IWishlistRepository>();
        Assert.True(await third.ContainsAsync("hades", cancel));
        Assert.Empty(await third.GetIgnoredAsync(cancel));
        Assert.Equal(2, (await third.GetAllAsync(cancel)).Count);
    }
}
