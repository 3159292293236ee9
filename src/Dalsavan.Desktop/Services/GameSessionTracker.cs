/*
 * Follows a launched game from start to exit and reports it to the backend as the active game
 * while it runs. Begin cancels any earlier session and starts TrackAsync without awaiting it, so
 * only the latest session keeps polling. TrackAsync waits up to 90 seconds for the game to appear.
 * It then polls once a second, publishes a heartbeat every 15 seconds, and stops after about 4
 * seconds without seeing the game. Running is judged from Steam's registry flag when that flag is
 * readable, and otherwise from a process scan.
 */
using System.Diagnostics;
using Dalsavan.Application.Backend;
using Dalsavan.Domain.Catalog;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Dalsavan.Desktop.Services;

public sealed class GameSessionTracker : IDisposable
{
    private static readonly TimeSpan StartupTimeout = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan CloseGracePeriod = TimeSpan.FromSeconds(4);

    private readonly IBackendAccountService _backend;
    private readonly ILogger<GameSessionTracker> _logger;
    private readonly object _sync = new();
    /// <summary>
    /// Token source of the session being tracked now; Begin replaces it under _sync and Dispose
    /// cancels it.
    /// </summary>
    private CancellationTokenSource? _sessionCancellation;

    public GameSessionTracker(IBackendAccountService backend, ILogger<GameSessionTracker> logger)
    {
        _backend = backend;
        _logger = logger;
    }

    public void Begin(Game game)
    {
        // A game with no installed ownership is not tracked; with several, only the first
        // installed one is used.
        var ownership = game.Ownerships.FirstOrDefault(item => item.IsInstalled);
        if (ownership is null)
        {
            return;
        }

        var tracked = new TrackedGame(
            game,
            ownership,
            ParseSteamAppId(ownership),
            ResolveInstallPath(ownership));

        CancellationTokenSource cancellation;
        lock (_sync)
        {
            // Cancelling the previous session stops its polling, and its finally block then clears
            // the backend's active game.
            _sessionCancellation?.Cancel();
            _sessionCancellation?.Dispose();
            cancellation = new CancellationTokenSource();
            _sessionCancellation = cancellation;
        }

        _ = TrackAsync(tracked, cancellation.Token);
    }

    private async Task TrackAsync(TrackedGame game, CancellationToken cancellationToken)
    {
        try
        {
            var started = await WaitForStartAsync(game, cancellationToken);
            if (!started)
            {
                _logger.LogWarning(
                    "Sessão de {Title} não detectada em {Timeout}s.",
                    game.Game.Title,
                    StartupTimeout.TotalSeconds);
                return;
            }

            _logger.LogInformation(
                "Sessão de {Title} iniciada ({Store}, appid={SteamAppId}).",
                game.Game.Title,
                game.Ownership.ProviderId,
                game.SteamAppId);

            var startedAt = DateTimeOffset.UtcNow;
            var active = new BackendActiveGame(
                string.IsNullOrWhiteSpace(game.Game.MatchKey) ? game.Game.Id : game.Game.MatchKey,
                game.Game.Title,
                game.Ownership.ProviderId,
                game.Ownership.ProviderGameId,
                game.Game.Metadata.CoverUrl,
                game.SteamAppId,
                startedAt,
                "desktop");
            // MinValue makes the first running poll publish at once; each later publish waits at
            // least 15 seconds after the last one.
            var lastHeartbeat = DateTimeOffset.MinValue;
            var misses = 0;

            while (!cancellationToken.IsCancellationRequested)
            {
                if (IsRunning(game))
                {
                    misses = 0;
                    if (DateTimeOffset.UtcNow - lastHeartbeat >= HeartbeatInterval)
                    {
                        await TryPublishAsync(active, cancellationToken);
                        lastHeartbeat = DateTimeOffset.UtcNow;
                    }
                }
                else if (++misses * PollInterval.TotalSeconds >= CloseGracePeriod.TotalSeconds)
                {
                    break;
                }

                // A cancellation during the delay throws OperationCanceledException, which is
                // caught below; the finally block still clears.
                await Task.Delay(PollInterval, cancellationToken);
            }

            _logger.LogInformation("Sessão de {Title} encerrada.", game.Game.Title);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
        finally
        {
            // Runs after cancellation too, so the clear call does not take the session's token.
            await TryClearAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Polls every second until the game is seen (true) or 90 seconds pass (false). A cancellation
    /// seen at the loop check returns false, while one during the delay throws to TrackAsync.
    /// </summary>
    private async Task<bool> WaitForStartAsync(TrackedGame game, CancellationToken cancellationToken)
    {
        var startedAt = DateTimeOffset.UtcNow;
        while (!cancellationToken.IsCancellationRequested)
        {
            if (IsRunning(game))
            {
                return true;
            }

            if (DateTimeOffset.UtcNow - startedAt >= StartupTimeout)
            {
                return false;
            }

            await Task.Delay(PollInterval, cancellationToken);
        }

        return false;
    }

    private static bool IsRunning(TrackedGame game)
    {
        // A readable Steam flag decides the answer even when it is false, so the process scan runs
        // only for non-Steam games or when the flag is absent or unrecognized.
        if (game.SteamAppId is { } appId && ReadSteamRunning(appId) is { } steamRunning)
        {
            return steamRunning;
        }

        return IsProcessRunning(game.InstallPath, game.Ownership.LaunchTarget);
    }

    /// <summary>
    /// Returns null off Windows, when the app key or its Running value is absent, for an unexpected
    /// type or text, or on a registry error; null makes IsRunning fall back to the process scan.
    /// </summary>
    private static bool? ReadSteamRunning(int appId)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey($@"Software\Valve\Steam\Apps\{appId}");
            var value = key?.GetValue("Running");
            return value switch
            {
                int number => number != 0,
                long number => number != 0,
                string text when text is "0" or "1" or "true" or "false" =>
                    text is "1" or "true",
                _ => null,
            };
        }
        catch
        {
            return null;
        }
    }

    private static bool IsProcessRunning(string installPath, string launchTarget)
    {
        var directory = ResolveProcessDirectory(installPath, launchTarget);
        // With no resolvable folder, the method returns false without trying the name match below.
        if (directory is null)
        {
            return false;
        }

        // The trailing separator keeps a folder such as C:\Games\Foo from matching a process under
        // C:\Games\FooBar.
        var normalized = directory
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var snapshot = Process.GetProcesses();
        foreach (var process in snapshot)
        {
            using (process)
            {
                try
                {
                    var fileName = process.MainModule?.FileName;
                    if (string.IsNullOrWhiteSpace(fileName))
                    {
                        continue;
                    }

                    var processPath = Path.GetFullPath(fileName);
                    if (processPath.StartsWith(normalized, StringComparison.OrdinalIgnoreCase))
                    {
                        // The rest of the snapshot is not reached by the loop's using.
                        foreach (var other in snapshot) other.Dispose();
                        return true;
                    }
                }
                catch
                {
                    // Processos pertencentes a outros usuários ou protegidos não
                    // devem interromper a verificação dos demais.
                }
            }
        }

        // This fallback runs when no process path matched. Any process named like the launch
        // target counts, wherever it was started from; for example, a target of C:\x\Game.exe
        // matches processes named Game.
        var targetName = string.IsNullOrWhiteSpace(launchTarget)
            ? null
            : Path.GetFileNameWithoutExtension(launchTarget);
        if (string.IsNullOrWhiteSpace(targetName))
        {
            return false;
        }

        var processes = Process.GetProcessesByName(targetName);
        try
        {
            return processes.Length > 0;
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Chooses the folder to scan: the install path if it is an existing directory, else its parent
    /// when that exists, else the launch target's parent when that exists.
    /// </summary>
    private static string? ResolveProcessDirectory(string installPath, string launchTarget)
    {
        if (!string.IsNullOrWhiteSpace(installPath))
        {
            if (Directory.Exists(installPath))
            {
                return Path.GetFullPath(installPath);
            }

            var parent = Path.GetDirectoryName(installPath);
            if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
            {
                return Path.GetFullPath(parent);
            }
        }

        if (!string.IsNullOrWhiteSpace(launchTarget))
        {
            var parent = Path.GetDirectoryName(launchTarget);
            if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
            {
                return Path.GetFullPath(parent);
            }
        }

        return null;
    }

    private static int? ParseSteamAppId(GameOwnership ownership)
    {
        // Only Steam ownerships with a numeric id get an app id, for example "570" gives 570;
        // anything else yields null, and detection then relies on processes.
        return string.Equals(ownership.ProviderId, "steam", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(ownership.ProviderGameId, out var appId)
            ? appId
            : null;
    }

    /// <summary>
    /// Falls back to the launch target when no install path is recorded; ResolveProcessDirectory
    /// then uses that target's parent folder.
    /// </summary>
    private static string ResolveInstallPath(GameOwnership ownership)
        => string.IsNullOrWhiteSpace(ownership.InstallPath)
            ? ownership.LaunchTarget
            : ownership.InstallPath;

    /// <summary>
    /// Errors, cancellation included, are swallowed here, so the loop goes on to its next
    /// cancellation check or delay.
    /// </summary>
    private async Task TryPublishAsync(BackendActiveGame active, CancellationToken cancellationToken)
    {
        try
        {
            await _backend.PublishActiveGameAsync(active, cancellationToken);
        }
        catch
        {
            // Presença do backend nunca deve fechar ou bloquear o jogo.
        }
    }

    private async Task TryClearAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _backend.ClearActiveGameAsync(cancellationToken);
        }
        catch
        {
            // Presença do backend nunca deve fechar ou bloquear o jogo.
        }
    }

    /// <summary>
    /// Cancels the running session, whose finally block then clears the backend's active game; a
    /// later Begin still starts a new session.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            _sessionCancellation?.Cancel();
            _sessionCancellation?.Dispose();
            _sessionCancellation = null;
        }
    }

    private sealed record TrackedGame(
        Game Game,
        GameOwnership Ownership,
        int? SteamAppId,
        string InstallPath);
}
