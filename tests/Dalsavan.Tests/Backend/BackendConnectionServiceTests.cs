using Dalsavan.Application.Backend;
using Dalsavan.Infrastructure.Backend;
using Xunit;

namespace Dalsavan.Tests.Backend;

[Collection("Environment")]
public sealed class BackendConnectionServiceTests
{
    [Fact]
    public async Task RefreshSetsOnlineThenOfflineAndChangedFiresOncePerChange()
    {
        await using var standIn = await BackendStandIn.StartAsync();
        var connection = new BackendConnectionService();
        var changes = 0;
        connection.Changed += (_, _) => changes++;

        await connection.RefreshAsync(TestContext.Current.CancellationToken);
        // A second refresh while still online must not raise Changed again, because only a change
        // of status counts.
        await connection.RefreshAsync(TestContext.Current.CancellationToken);
        Assert.Equal(BackendConnectionStatus.Online, connection.Status);

        await standIn.StopAsync();
        await connection.RefreshAsync(TestContext.Current.CancellationToken);

        Assert.True(connection.IsOffline);
        // One change to Online and one to offline. The repeated online refresh adds none.
        Assert.Equal(2, changes);
    }
}
