/*
 * Tracks whether the backend can be reached, as one status and message shared by the program. The
 * status is set either by polling the health route or by callers reporting what their own requests
 * met. Every report goes through one locked setter. That setter raises Changed only when the
 * status or the message actually differs from the current one.
 */
using Dalsavan.Application.Backend;

namespace Dalsavan.Infrastructure.Backend;

/// <summary>
/// Backend reachability shared by the program: RefreshAsync asks the health route, the monitor
/// repeats that every minute, and callers report what their own calls found.
/// </summary>
internal sealed class BackendConnectionService : IBackendConnectionService
{
    private static readonly TimeSpan MonitorInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// This separate client uses a 10-second timeout, so a slow health check counts as offline
    /// sooner than the 15 seconds account calls allow.
    /// </summary>
    private readonly HttpClient _client = new()
    {
        BaseAddress = new Uri(BackendApiUrl.Resolve() + "/"),
        Timeout = TimeSpan.FromSeconds(10)
    };
    /// <summary>
    /// Guards both the timer creation and the status/message pair.
    /// </summary>
    private readonly object _lock = new();
    private Timer? _timer;

    /// <summary>
    /// Stays Unknown until the first refresh or report.
    /// </summary>
    public BackendConnectionStatus Status { get; private set; } = BackendConnectionStatus.Unknown;

    public string Message { get; private set; } = string.Empty;

    public bool IsOffline => Status == BackendConnectionStatus.Offline;

    public event EventHandler? Changed;

    /// <summary>
    /// A non-success status counts as degraded, while an unreachable host or a timeout counts as
    /// offline. Cancellation by the caller propagates without changing the status.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await _client.GetAsync("v1/health", cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                ReportOnline();
            }
            else
            {
                ReportDegraded($"O servidor do Dalsavan respondeu com erro (HTTP {(int)response.StatusCode}).");
            }
        }
        catch (HttpRequestException)
        {
            ReportOffline();
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            ReportOffline();
        }
    }

    public void StartMonitoring()
    {
        lock (_lock)
        {
            // The zero due time runs a check at once, then once every minute. The null-coalescing
            // assignment keeps repeated calls from starting a second timer. The timer callback
            // discards the task, so a fault there is not observed.
            _timer ??= new Timer(_ => _ = RefreshAsync(), null, TimeSpan.Zero, MonitorInterval);
        }
    }

    public void ReportOnline() => Set(BackendConnectionStatus.Online, "Conectado ao servidor do Dalsavan.");

    public void ReportOffline(string? message = null) =>
        Set(BackendConnectionStatus.Offline, message ?? "Servidor do Dalsavan indisponível; usando os dados locais.");

    public void ReportDegraded(string? message = null) =>
        Set(BackendConnectionStatus.Degraded, message ?? "O servidor do Dalsavan está instável.");

    private void Set(BackendConnectionStatus status, string message)
    {
        lock (_lock)
        {
            // Repeated identical reports, such as each minute's poll finding the backend online,
            // raise no event.
            if (Status == status && Message == message)
            {
                return;
            }

            Status = status;
            Message = message;
        }

        // Raised outside the lock, on the caller's thread; for timer polls that is a thread-pool
        // thread.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
