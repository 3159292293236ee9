/*
 * Tracks one game download for the UI: status text, a 0–100 progress value, and flags for active,
 * paused, completed and failed. A download runner wires in its pause, cancel and resume callbacks
 * through ConfigureActions, then drives the item with Update, Paused, Complete, Fail or Canceled.
 * The commands forward to those callbacks only when the flags allow it. Each state change
 * refreshes command availability and the Show properties. Completion lets callers await the
 * outcome: true after Complete, false after Fail or Canceled.
 */
using Dalsavan.Domain.Catalog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Dalsavan.Desktop.ViewModels.Downloads;

public sealed partial class DownloadItemViewModel : ObservableObject
{
    /// <summary>
    /// Continuations run asynchronously, so awaiters of Completion do not run inline inside
    /// Complete, Fail or Canceled. Only the first of those calls sets the result, because later
    /// TrySetResult calls do nothing.
    /// </summary>
    private readonly TaskCompletionSource<bool> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Null until ConfigureActions is called; until then Cancel, Pause and ResumeAsync do nothing.
    /// </summary>
    private Action? _pause;
    private Action? _cancel;
    private Func<Task>? _resume;

    public DownloadItemViewModel(
        Game game,
        string providerId,
        string store,
        string basePath,
        bool canPause,
        string status = "")
    {
        Game = game;
        ProviderId = providerId;
        Store = store;
        BasePath = basePath;
        CanPause = canPause;
        Status = status;
        CancelCommand = new RelayCommand(Cancel, () => IsActive);
        PauseCommand = new RelayCommand(Pause, () => IsActive && CanPause);
        ResumeCommand = new AsyncRelayCommand(ResumeAsync, () => IsPaused);
    }

    public Game Game { get; }
    public string ProviderId { get; }
    /// <summary>
    /// Prefers the ownership whose provider id matches ProviderId, ignoring case, then falls back
    /// to the first ownership, then to the game's own id.
    /// </summary>
    public string ProviderGameId => Game.Ownerships
        .FirstOrDefault(ownership => string.Equals(ownership.ProviderId, ProviderId, StringComparison.OrdinalIgnoreCase))?.ProviderGameId
        ?? Game.Ownerships.FirstOrDefault()?.ProviderGameId
        ?? Game.Id;
    public string Title => Game.Title;
    public string Store { get; }
    public string? CoverUrl => Game.Metadata.CoverUrl;
    public string BasePath { get; }
    public bool CanPause { get; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

    [ObservableProperty]
    private string _status;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private bool _isIndeterminate = true;

    [ObservableProperty]
    private bool _isActive = true;

    [ObservableProperty]
    private bool _isCompleted;

    [ObservableProperty]
    private bool _isFailed;

    [ObservableProperty]
    private bool _isPaused;

    public IRelayCommand CancelCommand { get; }
    public IRelayCommand PauseCommand { get; }
    public IAsyncRelayCommand ResumeCommand { get; }

    public bool ShowPause => IsActive && CanPause;
    public bool ShowResume => IsPaused;
    public bool ShowCancel => IsActive;

    public Task Completion => _completion.Task;

    public void ConfigureActions(Action pause, Action cancel, Func<Task> resume)
    {
        _pause = pause;
        _cancel = cancel;
        _resume = resume;
    }

    public void Cancel()
    {
        if (IsActive)
        {
            _cancel?.Invoke();
        }
    }

    public void Pause()
    {
        if (IsActive && CanPause)
        {
            _pause?.Invoke();
        }
    }

    public async Task ResumeAsync()
    {
        if (!IsPaused || _resume is null)
        {
            return;
        }

        // Flags are reset before awaiting the callback, so the item shows as active while the
        // resume runs.
        IsPaused = false;
        IsFailed = false;
        IsActive = true;
        Status = string.Empty;
        NotifyCommands();

        try
        {
            await _resume();
        }
        catch
        {
        }
    }

    /// <summary>
    /// A null percent leaves Progress and IsIndeterminate unchanged. Values are clamped, so 120
    /// becomes 100 and -5 becomes 0.
    /// </summary>
    public void Update(string status, double? percent)
    {
        Status = status;
        if (percent.HasValue)
        {
            Progress = Math.Clamp(percent.Value, 0, 100);
            IsIndeterminate = false;
        }
    }

    public void Complete(string status)
    {
        Status = status;
        Progress = 100;
        IsIndeterminate = false;
        IsActive = false;
        IsPaused = false;
        IsCompleted = true;
        NotifyCommands();
        _completion.TrySetResult(true);
    }

    public void Fail(string status)
    {
        Status = status;
        IsActive = false;
        IsPaused = false;
        IsFailed = true;
        NotifyCommands();
        _completion.TrySetResult(false);
    }

    /// <summary>
    /// Unlike the other terminal calls, this leaves Completion pending so a later resume can still
    /// finish the download.
    /// </summary>
    public void Paused(string status)
    {
        Status = status;
        IsActive = false;
        IsPaused = true;
        NotifyCommands();
    }

    /// <summary>
    /// Ends the download without setting IsFailed, so a cancel differs from a failure only by that
    /// flag.
    /// </summary>
    public void Canceled(string status)
    {
        Status = status;
        IsActive = false;
        IsPaused = false;
        NotifyCommands();
        _completion.TrySetResult(false);
    }

    /// <summary>
    /// The Show properties are computed, so they need explicit change notifications whenever
    /// IsActive or IsPaused changes.
    /// </summary>
    private void NotifyCommands()
    {
        CancelCommand.NotifyCanExecuteChanged();
        PauseCommand.NotifyCanExecuteChanged();
        ResumeCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ShowPause));
        OnPropertyChanged(nameof(ShowResume));
        OnPropertyChanged(nameof(ShowCancel));
    }

    partial void OnIsActiveChanged(bool value) => NotifyCommands();
    partial void OnIsPausedChanged(bool value) => NotifyCommands();
}
