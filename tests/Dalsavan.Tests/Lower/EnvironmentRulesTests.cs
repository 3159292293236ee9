/*
 * Tests NileLocator and BackendTokenStore against real environment variables and files under a
 * temporary root. The constructor points DALSAVAN_DATA_DIR into that root and clears NILE_PATH.
 * Dispose restores all three saved variables and deletes the root. The Environment collection
 * stops these tests from overlapping others that change the same process-wide variables.
 */
using Dalsavan.Infrastructure.Backend;
using Dalsavan.Infrastructure.Platform;
using Dalsavan.Infrastructure.Providers.Amazon;
using Xunit;

namespace Dalsavan.Tests.Lower;

[Collection("Environment")]
public sealed class EnvironmentRulesTests : IDisposable
{
    private static readonly string[] Names = ["DALSAVAN_DATA_DIR", "NILE_PATH", "PATH"];
    /// <summary>
    /// Captured in a field initializer, before the constructor changes anything, so Dispose
    /// restores the earlier values; variables that were unset come back as null, which removes
    /// them.
    /// </summary>
    private readonly Dictionary<string, string?> _saved = Names.ToDictionary(name => name, Environment.GetEnvironmentVariable);
    private readonly string _root = Directory.CreateTempSubdirectory("dalsavan-lower-").FullName;

    public EnvironmentRulesTests()
    {
        Environment.SetEnvironmentVariable("DALSAVAN_DATA_DIR", Path.Combine(_root, "data"));
        Environment.SetEnvironmentVariable("NILE_PATH", null);
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        Directory.Delete(_root, recursive: true);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void NileLocator_UsesExplicitPathAsFileOrFolder(bool asFolder)
    {
        var nile = Tool("explicit");
        // A different nile sits on PATH, so a pass shows that NILE_PATH takes precedence over
        // PATH.
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(Tool("onpath")));
        // NILE_PATH may name the file itself or the folder that holds it; both must resolve to the
        // same file.
        Environment.SetEnvironmentVariable("NILE_PATH", asFolder ? Path.GetDirectoryName(nile) : nile);

        Assert.Equal(nile, new NileLocator().Find());
    }

    [Fact]
    public void NileLocator_FallsBackToPathAndCachesUntilInvalidated()
    {
        var onPath = Tool("onpath");
        // A NILE_PATH that does not exist falls back to PATH. There the first folder is empty and
        // the second holds nile.
        Environment.SetEnvironmentVariable("NILE_PATH", Path.Combine(_root, "missing", "nile"));
        Environment.SetEnvironmentVariable("PATH", $"{Path.Combine(_root, "empty")}{Path.PathSeparator}{Path.GetDirectoryName(onPath)}");
        var locator = new NileLocator();

        Assert.Equal(onPath, locator.Find());

        var explicitNile = Tool("explicit");
        Environment.SetEnvironmentVariable("NILE_PATH", explicitNile);
        // The result is cached: changing NILE_PATH has no effect until Invalidate clears it.
        Assert.Equal(onPath, locator.Find());
        locator.Invalidate();
        Assert.Equal(explicitNile, locator.Find());
    }

    [Fact]
    public async Task TokenStore_SavesReadsAndClears()
    {
        var token = TestContext.Current.CancellationToken;
        var store = new BackendTokenStore();
        // Before anything is saved, reading gives null rather than throwing.
        Assert.Null(await store.GetAsync(token));

        await store.SaveAsync("device-token", token);
        // The token file lies under the temporary root because DALSAVAN_DATA_DIR points there. A
        // new store instance reads it back, so the token is kept on disk, not in memory.
        Assert.StartsWith(_root, AppDataPaths.BackendDeviceToken);
        Assert.Equal("device-token", await new BackendTokenStore().GetAsync(token));

        await store.ClearAsync(token);
        Assert.Null(await store.GetAsync(token));
    }

    [Fact]
    public async Task TokenStore_BlankIsNoToken()
    {
        var token = TestContext.Current.CancellationToken;
        var store = new BackendTokenStore();
        // A whitespace-only token is refused on save with an ArgumentException.
        await Assert.ThrowsAnyAsync<ArgumentException>(() => store.SaveAsync("  ", token));

        Directory.CreateDirectory(AppDataPaths.Root);
        // Written directly to the file, bypassing the store's save check; reading it must still
        // give null.
        await File.WriteAllTextAsync(AppDataPaths.BackendDeviceToken, " \n", token);
        Assert.Null(await store.GetAsync(token));
    }

    private string Tool(string folder)
    {
        var path = Path.Combine(_root, folder, "nile");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Only a shell header. The locator tests need the file to exist at a known path, and
        // nothing here runs it.
        File.WriteAllText(path, "#!/bin/sh\n");
        return path;
    }
}
