/*
 * Connection-state contract: a status with a message and an offline flag, a Changed event, an
 * async refresh, a monitoring start and Report methods for online, offline and degraded, plus a
 * price-lookup record.
 */
namespace Dalsavan.Application.Backend;

public enum BackendConnectionStatus
{
    Unknown,
    Online,
    Offline,
    Degraded
}

public interface IBackendConnectionService
{
    BackendConnectionStatus Status { get; }
    string Message { get; }
    bool IsOffline { get; }
    event EventHandler Changed;

    Task RefreshAsync(CancellationToken cancellationToken = default);
    void StartMonitoring();
    void ReportOnline();
    void ReportOffline(string? message = null);
    void ReportDegraded(string? message = null);
}

public sealed record BackendPriceLookup(string Key, string Title, int? SteamAppId);
