/*
 * Keeps the wishlist as one JSON array in the file AppDataPaths.Wishlist. Every call reads the
 * file whole, and every change rewrites it whole. Items with IgnoredAt set form the ignored list
 * and the rest form the active wishlist, so removing and restoring only change that stamp. One
 * SemaphoreSlim makes reads and read-modify-write updates in this instance run one at a time, so
 * two updates never interleave.
 */
using System.Text.Json;
using Dalsavan.Application.Wishlist;
using Dalsavan.Domain.Wishlist;
using Dalsavan.Infrastructure.Platform;

namespace Dalsavan.Infrastructure.Wishlist;

/// <summary>
/// The wishlist kept in AppDataPaths.Wishlist, one entry per game id. Removing an item stamps
/// IgnoredAt, which moves it to the ignored list; restoring clears it.
/// </summary>
internal sealed class JsonWishlistRepository : IWishlistRepository
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; the file is written
    /// indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// One permit: at most one read or update runs at a time in this instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<IReadOnlyList<WishlistItem>> GetAllAsync(CancellationToken cancellationToken = default) =>
        (await ReadAsync(cancellationToken)).Where(item => item.IgnoredAt is null).ToArray();

    public async Task<IReadOnlyList<WishlistItem>> GetIgnoredAsync(CancellationToken cancellationToken = default) =>
        (await ReadAsync(cancellationToken)).Where(item => item.IgnoredAt is not null).ToArray();

    /// <summary>
    /// Only active items count, so an id that exists only as an ignored entry gives false.
    /// </summary>
    public async Task<bool> ContainsAsync(string gameId, CancellationToken cancellationToken = default) =>
        (await GetAllAsync(cancellationToken)).Any(item => item.GameId == gameId);

    /// <summary>Replaces any entry with the same game id, ignored or not.</summary>
    public Task AddAsync(WishlistItem item, CancellationToken cancellationToken = default) =>
        UpdateAsync(items => items.Where(existing => existing.GameId != item.GameId).Append(item), cancellationToken);

    /// <summary>
    /// Only an active entry is stamped, so removing an already ignored item keeps its first
    /// IgnoredAt. An unknown id changes nothing, but the file is still rewritten.
    /// </summary>
    public Task RemoveAsync(string gameId, CancellationToken cancellationToken = default) =>
        UpdateAsync(items => items.Select(item => item.GameId == gameId && item.IgnoredAt is null ? WithIgnoredAt(item, DateTimeOffset.UtcNow) : item), cancellationToken);

    /// <summary>
    /// Clears the stamp on any entry with the id, active or not. The file is rewritten even when no
    /// entry matches.
    /// </summary>
    public Task RestoreAsync(string gameId, CancellationToken cancellationToken = default) =>
        UpdateAsync(items => items.Select(item => item.GameId == gameId ? WithIgnoredAt(item, null) : item), cancellationToken);

    private async Task<IReadOnlyList<WishlistItem>> ReadAsync(CancellationToken cancellationToken)
    {
        // Reads take the gate too, so they never run while an update in this instance is replacing
        // the file.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await LoadAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task UpdateAsync(Func<IEnumerable<WishlistItem>, IEnumerable<WishlistItem>> change, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // ToArray runs the change here, while the gate is held and before anything is written.
            var items = change(await LoadAsync(cancellationToken)).ToArray();
            // Makes sure the AppDataPaths.Root folder exists before the first write.
            Directory.CreateDirectory(AppDataPaths.Root);
            // Written beside the file and moved over it, so an interrupted write never leaves half a list.
            var temporary = AppDataPaths.Wishlist + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(items, JsonOptions), cancellationToken);
            // overwrite: true replaces an existing list in a single move.
            File.Move(temporary, AppDataPaths.Wishlist, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static async Task<IReadOnlyList<WishlistItem>> LoadAsync(CancellationToken cancellationToken)
    {
        // No file yet means an empty list.
        if (!File.Exists(AppDataPaths.Wishlist))
        {
            return [];
        }

        await using var stream = File.OpenRead(AppDataPaths.Wishlist);
        // A file holding JSON null also gives an empty list. Malformed JSON throws JsonException
        // to the caller, and the gate is still released by the caller's finally.
        return await JsonSerializer.DeserializeAsync<WishlistItem[]>(stream, JsonOptions, cancellationToken) ?? [];
    }

    /// <summary>
    /// Builds a copy field by field and changes only IgnoredAt. Any WishlistItem property not
    /// listed here gets its default in the copy.
    /// </summary>
    private static WishlistItem WithIgnoredAt(WishlistItem item, DateTimeOffset? ignoredAt) => new()
    {
        GameId = item.GameId,
        Title = item.Title,
        TargetPrice = item.TargetPrice,
        TargetCurrency = item.TargetCurrency,
        SteamAppId = item.SteamAppId,
        CoverUrl = item.CoverUrl,
        AddedAt = item.AddedAt,
        LastNotifiedPrice = item.LastNotifiedPrice,
        LastNotifiedTarget = item.LastNotifiedTarget,
        LastNotifiedAt = item.LastNotifiedAt,
        IgnoredAt = ignoredAt,
        Note = item.Note,
    };
}
