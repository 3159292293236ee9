using Dalsavan.Application.Backend;
using Dalsavan.Infrastructure.Backend;
using Xunit;

namespace Dalsavan.Tests.Backend;

[Collection("Environment")]
public sealed class BackendAccountServiceTests
{
    [Fact]
    public async Task FirstCallCreatesGuestAndLaterCallsUseItsToken()
    {
        await using var standIn = await BackendStandIn.StartAsync();
        var tokens = new BackendTokenStore();
        var client = new BackendAccountService(tokens);

        var guest = await client.EnsureGuestAsync(TestContext.Current.CancellationToken);
        var account = await client.GetAccountAsync(TestContext.Current.CancellationToken);

        Assert.True(guest.IsGuest);
        Assert.NotNull(await tokens.GetAsync(TestContext.Current.CancellationToken));
        Assert.Equal(guest.AccountId, account.AccountId);
        // A second EnsureGuestAsync gives the same AccountId, so the token saved by the first call
        // is used again and no new guest is created.
        Assert.Equal(guest.AccountId, (await client.EnsureGuestAsync(TestContext.Current.CancellationToken)).AccountId);
    }

    [Fact]
    public async Task WishlistItemIsStoredReadAndDeleted()
    {
        await using var standIn = await BackendStandIn.StartAsync();
        var client = new BackendAccountService(new BackendTokenStore());
        var item = new BackendWishlistItem("gog/celeste", "Celeste", "gog", 504230, 1999, "BRL", false, null);

        await client.PutWishlistItemAsync(item, TestContext.Current.CancellationToken);
        // The list read back must equal a one-item list holding the item that was sent.
        Assert.Equal([item], await client.GetWishlistAsync(TestContext.Current.CancellationToken));

        await client.DeleteWishlistItemAsync(item.GameKey, TestContext.Current.CancellationToken);
        Assert.Empty(await client.GetWishlistAsync(TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task NoteIsSavedSavedOverListedAndDeleted()
    {
        await using var standIn = await BackendStandIn.StartAsync();
        var client = new BackendAccountService(new BackendTokenStore());
        var ct = TestContext.Current.CancellationToken;

        var note = await client.SaveGameNoteAsync(null, "hades", "Build", "Escudo", "tip", ct);
        // Passing the first note's Id saves over that note: the list still has one note, its
        // content is the new one, and CreatedAt stays as it was at the first save.
        var edited = await client.SaveGameNoteAsync(note.Id, "hades", "Build", "Arco", "tip", ct);
        var listed = Assert.Single(await client.GetGameNotesAsync("hades", ct));

        Assert.Equal(note.Id, listed.Id);
        Assert.Equal("Arco", listed.Content);
        Assert.Equal(note.CreatedAt, edited.CreatedAt);
        // Notes are kept per game key, so another key lists none of the hades notes.
        Assert.Empty(await client.GetGameNotesAsync("celeste", ct));

        await client.DeleteGameNoteAsync(note.Id, ct);
        Assert.Empty(await client.GetGameNotesAsync("hades", ct));
    }

    [Fact]
    public async Task UnreachableBackendRaisesBackendUnavailable()
    {
        await using var standIn = await BackendStandIn.StartAsync();
        Environment.SetEnvironmentVariable("DALSAVAN_API_URL", "http://127.0.0.1:1");
        var client = new BackendAccountService(new BackendTokenStore());

        await Assert.ThrowsAsync<BackendUnavailableException>(() => client.GetWishlistAsync(TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task RefusedCallRaisesBackendApiWithTheBackendsMessage()
    {
        await using var standIn = await BackendStandIn.StartAsync();
        var client = new BackendAccountService(new BackendTokenStore());

        // No note with this id exists on a fresh server, so the backend refuses the delete, and
        // its message text must come through unchanged as the exception message.
        var refused = await Assert.ThrowsAsync<BackendApiException>(() => client.DeleteGameNoteAsync("missing", TestContext.Current.CancellationToken));

        Assert.Equal("Nota não encontrada.", refused.Message);
    }
}
