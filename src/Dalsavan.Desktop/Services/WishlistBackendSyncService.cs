/*
 * Keeps the local wishlist repository and the backend account's wishlist in step, doing nothing
 * while the connection reports offline. SyncAllAsync pulls remote items, drops local entries that
 * were online at the last sync but are gone now, and adds remote entries missing locally. It then
 * uploads every local item, saves the known online keys to a cache file, and deletes ignored items
 * from the backend. PushAsync and DeleteAsync send single changes. Errors after the gate is taken
 * are swallowed, so one failed call never aborts the rest.
 */
using System.Text.Json;
using Dalsavan.Application.Backend;
using Dalsavan.Application.Wishlist;
using Dalsavan.Domain.Wishlist;
using Dalsavan.Infrastructure.Platform;

namespace Dalsavan.Desktop.Services;

public sealed partial class WishlistBackendSyncService
{
    private readonly IWishlistRepository _repository;
    private readonly IBackendAccountService _backend;
    private readonly IBackendConnectionService _connection;
    /// <summary>
    /// Lets only one SyncAllAsync run at a time; PushAsync and DeleteAsync never wait on it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public WishlistBackendSyncService(
        IWishlistRepository repository,
        IBackendAccountService backend,
        IBackendConnectionService connection)
    {
        _repository = repository;
        _backend = backend;
        _connection = connection;
    }

    public async Task SyncAllAsync(CancellationToken cancellationToken = default)
    {
        if (_connection.IsOffline) return;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var remoteItems = await _backend.GetWishlistAsync(cancellationToken);
            // Stays null when the backend returns no list, which skips the pull phase and leaves
            // the saved key file unchanged.
            HashSet<string>? remoteKeys = null;
            if (remoteItems is not null)
            {
                remoteKeys = remoteItems
                    .Where(item => !item.IsIgnored && !string.IsNullOrWhiteSpace(item.GameKey))
                    .Select(item => item.GameKey)
                    .ToHashSet(StringComparer.Ordinal);

                // Null on a first run or an unreadable file, so nothing is removed. Example: saved
                // {a,b}, remote now {b,c} removes a locally.
                var previousRemoteKeys = await LoadRemoteKeysAsync(cancellationToken);
                if (previousRemoteKeys is not null)
                {
                    foreach (var key in previousRemoteKeys.Except(remoteKeys))
                    {
                        try { await _repository.RemoveAsync(key, cancellationToken); }
                        catch { }
                    }
                }

                var existingItems = await _repository.GetAllAsync(cancellationToken);
                // Add returning false also skips a key repeated within the same remote response.
                var knownKeys = existingItems.Select(item => item.GameId).ToHashSet(StringComparer.Ordinal);
                foreach (var remote in remoteItems.Where(item => !item.IsIgnored))
                {
                    if (string.IsNullOrWhiteSpace(remote.GameKey) || !knownKeys.Add(remote.GameKey)) continue;
                    // Cents become decimal units, so 4990 becomes 49.90. A blank currency defaults
                    // to BRL, and AddedAt is the sync time, not the remote time.
                    await _repository.AddAsync(new WishlistItem
                    {
                        GameId = remote.GameKey,
                        Title = remote.Title,
                        TargetPrice = remote.TargetPriceCents is { } cents ? cents / 100m : null,
                        TargetCurrency = string.IsNullOrWhiteSpace(remote.Currency) ? "BRL" : remote.Currency,
                        SteamAppId = remote.SteamAppId,
                        CoverUrl = remote.CoverUrl,
                        AddedAt = DateTimeOffset.UtcNow
                    }, cancellationToken);
                }
            }

            // Read again so items just added from the remote list are uploaded too.
            var localItems = await _repository.GetAllAsync(cancellationToken);
            var ignored = await _repository.GetIgnoredAsync(cancellationToken);
            var uploadedKeys = new List<string>();
            foreach (var item in localItems)
            {
                try { await _backend.PutWishlistItemAsync(ToBackend(item), cancellationToken); uploadedKeys.Add(item.GameId); }
                catch { }
            }

            if (remoteKeys is not null)
            {
                // Local entries just uploaded count as known online; a later online removal of one
                // of them will then be dropped locally. One whose upload failed is not known yet.
                remoteKeys.UnionWith(uploadedKeys);
                await SaveRemoteKeysAsync(remoteKeys, cancellationToken);
            }

            // Runs after the key file is saved, so these deletions only show up in the remote list
            // at the next sync.
            foreach (var item in ignored)
            {
                try { await _backend.DeleteWishlistItemAsync(item.GameId, cancellationToken); }
                catch { }
            }
        }
        catch
        {
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task PushAsync(WishlistItem item, CancellationToken cancellationToken = default)
    {
        if (_connection.IsOffline) return;
        try { await _backend.PutWishlistItemAsync(ToBackend(item), cancellationToken); }
        catch { }
    }

    public async Task DeleteAsync(string gameKey, CancellationToken cancellationToken = default)
    {
        if (_connection.IsOffline) return;
        try { await _backend.DeleteWishlistItemAsync(gameKey, cancellationToken); }
        catch { }
    }

    private static string RemoteKeysPath => Path.Combine(AppDataPaths.CacheRoot, "wishlist-remote-keys.json");

    private static async Task<HashSet<string>?> LoadRemoteKeysAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (!File.Exists(RemoteKeysPath)) return null;
            var json = await File.ReadAllTextAsync(RemoteKeysPath, cancellationToken);
            var keys = JsonSerializer.Deserialize<string[]>(json);
            // Uses the same ordinal comparer as remoteKeys, so Except matches keys exactly, case
            // included.
            return keys is null ? null : new HashSet<string>(keys, StringComparer.Ordinal);
        }
        catch
        {
            return null;
        }
    }

    private static async Task SaveRemoteKeysAsync(IReadOnlySet<string> keys, CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(AppDataPaths.CacheRoot);
            // Writing to a temporary file and moving it over the old one means a later load never
            // reads a half-written list.
            var temporary = RemoteKeysPath + ".tmp";
            // Sorted so the same set always produces the same file content.
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(keys.OrderBy(key => key, StringComparer.Ordinal)), cancellationToken);
            File.Move(temporary, RemoteKeysPath, overwrite: true);
        }
        catch
        {
        }
    }
}
