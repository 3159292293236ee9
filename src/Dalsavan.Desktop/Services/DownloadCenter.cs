/*
 * Holds the app-wide list of download items and persists the unfinished ones through DownloadStore
 * so they survive restarts. On construction it restores saved records as paused items whose resume
 * action runs ResumeAsync through GameInstallService; Start adds newly launched downloads at the
 * top. Items are kept newest first both when started and when restored. The bulk pause and cancel
 * methods let shutdown stop running installs with a bounded wait.
 */
using System.Collections.ObjectModel;
using Dalsavan.Application.Library;
using Dalsavan.Application.Providers;
using Dalsavan.Desktop.ViewModels.Downloads;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Desktop.Services;

/// <summary>
/// Keeps download tasks independent from the main window and the dialog that
/// initially started them.
/// </summary>
public sealed class DownloadCenter
{
    private readonly DownloadStore _store;
    private readonly GameInstallService _installService;

    public ObservableCollection<DownloadItemViewModel> Items { get; } = new();

    public DownloadCenter(DownloadStore store, GameInstallService installService)
    {
        _store = store;
        _installService = installService;
        // Restore runs in the constructor, so saved downloads are in Items before any caller uses
        // the center.
        Restore();
    }

    public event Action? DownloadCompleted;

    /// <summary>
    /// Checked on every access by scanning Items; nothing is cached.
    /// </summary>
    public bool HasActiveDownloads => Items.Any(item => item.IsActive);

    /// <summary>
    /// The given pause and cancel callbacks belong to the caller's running install; resuming later
    /// switches the item to ResumeAsync, which installs its own callbacks.
    /// </summary>
    public DownloadItemViewModel Start(
        Game game,
        string providerId,
        string storeName,
        string? basePath,
        bool canPause,
        Action pause,
        Action cancel)
    {
        // Narrows the game to the chosen provider's ownerships so a later resume installs from the
        // same store.
        var item = new DownloadItemViewModel(
            ForProvider(game, providerId),
            providerId,
            storeName,
            basePath,
            canPause,
            "");
        item.ConfigureActions(pause, cancel, () => ResumeAsync(item));

        Items.Insert(0, item);
        Persist();
        return item;
    }

    /// <summary>
    /// Only active or paused items are saved, so completed, failed and canceled downloads drop out
    /// of the store on the next save.
    /// </summary>
    public void Persist()
    {
        _store.Save(Items.Where(item => item.IsActive || item.IsPaused).Select(ToRecord));
    }

    /// <summary>
    /// Requests pause on each active item, then polls every 100 ms until none is active or the
    /// timeout (15 s by default) passes, and saves afterward so paused states are stored.
    /// </summary>
    public async Task PauseAllAsync(TimeSpan? timeout = null)
    {
        var active = Items.Where(item => item.IsActive).ToArray();
        foreach (var item in active)
        {
            item.Pause();
        }

        if (active.Length == 0)
        {
            return;
        }

        var deadline = DateTimeOffset.UtcNow + (timeout ?? TimeSpan.FromSeconds(15));
        while (active.Any(item => item.IsActive) && DateTimeOffset.UtcNow < deadline)
        {
            await Task.Delay(100);
        }

        Persist();
    }

    /// <summary>
    /// Waits for the cancelled items' completions with a timeout; a timeout or failed task is
    /// swallowed, and nothing is persisted here.
    /// </summary>
    public async Task CancelAllAsync(TimeSpan? timeout = null)
    {
        var active = Items.Where(item => item.IsActive).ToArray();
        foreach (var item in active)
        {
            item.Cancel();
        }

        if (active.Length == 0)
        {
            return;
        }

        try
        {
            await Task.WhenAll(active.Select(item => item.Completion))
                .WaitAsync(timeout ?? TimeSpan.FromSeconds(15));
        }
        catch
        {
            // Shutdown should proceed even if a provider ignores cancellation.
        }
    }

    private void Restore()
    {
        // Records are ordered newest first and appended, matching the order Start produces by
        // inserting at index 0.
        foreach (var record in _store.Load().OrderByDescending(record => record.CreatedAt))
        {
            var game = new Game
            {
                Id = record.GameId,
                Title = record.Title,
                MatchKey = record.MatchKey,
                Metadata = new GameMetadata { Title = record.Title, CoverUrl = record.CoverUrl },
                Ownerships = [new GameOwnership(record.ProviderId, record.ProviderGameId, false)]
            };

            var item = new DownloadItemViewModel(
                game,
                record.ProviderId,
                record.StoreId,
                record.BasePath,
                string.Equals(record.ProviderId, "epic", StringComparison.OrdinalIgnoreCase),
                record.Status) { CreatedAt = record.CreatedAt };
            // The saved progress is shown until the resumed install reports its own.
            item.Update(string.Empty, record.Progress);
            item.Paused(string.IsNullOrWhiteSpace(record.Status)
                ? "Interrompido; pronto para retomar."
                : record.Status);
            // Pause and cancel do nothing until the item is resumed, because no install is running
            // for a restored item yet.
            item.ConfigureActions(() => { }, () => { }, () => ResumeAsync(item));
            Items.Add(item);
        }
    }

    /// <summary>
    /// Starts or restarts an install for the item. Pause and cancel both trigger the same token;
    /// the PreservePartial flag set just before it tells the catch block and the install whether to
    /// keep partial data (paused) or drop it (canceled).
    /// </summary>
    private async Task ResumeAsync(DownloadItemViewModel item)
    {
        using var cancellation = new CancellationTokenSource();
        var control = new InstallCancellationState();
        var lastSavedPercent = -1d;

        item.ConfigureActions(
            () =>
            {
                control.PreservePartial = true;
                cancellation.Cancel();
            },
            () =>
            {
                control.PreservePartial = false;
                cancellation.Cancel();
            },
            () => ResumeAsync(item));

        // Progress is saved only when the percent moves at least 5 points from the last save, e.g.
        // reports 3, 7, 9, 12 save at 7 and 12 only.
        var progress = new Progress<ProviderTaskProgress>(update =>
        {
            // Reports still queued when the install ends must not overwrite its final state.
            if (!item.IsActive) return;
            item.Update(update.Stage, update.Percent);
            if (update.Percent is { } percent && Math.Abs(percent - lastSavedPercent) >= 5)
            {
                lastSavedPercent = percent;
                Persist();
            }
        });

        try
        {
            var result = await _installService.InstallAsync(
                item.Game,
                progress,
                cancellation.Token,
                item.BasePath,
                control);

            if (result.Success)
            {
                item.Complete(result.Message);
                DownloadCompleted?.Invoke();
            }
            else
            {
                // Message and error are joined and trimmed so an empty part leaves no stray space.
                item.Fail((result.Message + " " + result.Error).Trim());
            }
        }
        catch (OperationCanceledException)
        {
            if (control.PreservePartial)
            {
                item.Paused("Download pausado. Retome quando quiser.");
            }
            else
            {
                item.Canceled("Download cancelado.");
            }
        }
        catch (Exception error)
        {
            item.Fail(error.Message);
        }
        finally
        {
            // Saving after any outcome removes finished or canceled items from the store and keeps
            // paused ones.
            Persist();
        }
    }

    /// <summary>
    /// If the game has no ownership for the provider, it is returned unchanged rather than with an
    /// empty ownership list.
    /// </summary>
    private static Game ForProvider(Game game, string providerId)
    {
        var ownerships = game.Ownerships
            .Where(ownership => string.Equals(ownership.ProviderId, providerId, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        return ownerships.Length == 0
            ? game
            : new Game
            {
                Id = game.Id,
                Title = game.Title,
                MatchKey = game.MatchKey,
                Metadata = game.Metadata,
                Ownerships = ownerships
            };
    }

    /// <summary>
    /// The record's state is "paused" or "active" from the item flags, while Status keeps the
    /// displayed message, which Restore reuses as paused text.
    /// </summary>
    private static DownloadRecord ToRecord(DownloadItemViewModel item)
    {
        return new DownloadRecord(
            item.Game.Id,
            item.Game.Title,
            item.Game.MatchKey,
            item.Store,
            item.ProviderId,
            item.ProviderGameId,
            item.Game.Metadata.CoverUrl,
            item.BasePath,
            item.IsPaused ? "paused" : "active",
            item.Status,
            item.Progress,
            item.CreatedAt);
    }
}
