using Dalsavan.Application.Library;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Application.Providers;

/// <summary>
/// Contract each storefront implements: list its library, launch, install with progress and pause,
/// and uninstall.
/// </summary>
public interface IGameProvider
{
    /// <summary>
    /// Describes the storefront; the base class builds its "not supported" messages from Info.Name.
    /// </summary>
    ProviderInfo Info { get; }

    /// <summary>
    /// Gets games from the provider's library.
    /// </summary>
    /// <param name="cancellationToken">The external cancellation token.</param>
    /// <returns>A read-only list of provider games.</returns>
    Task<IReadOnlyList<ProviderGame>> GetLibraryAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the configurable timeout for GetLibraryAsync implementations.
    /// Default is 30 seconds.
    /// </summary>
    TimeSpan LibraryTimeout => TimeSpan.FromSeconds(30);

    /// <summary>
    /// Gets library with optional refresh of external providers (e.g., Steam Web API).
    /// </summary>
    /// <param name="refreshExternal">Whether to refresh external provider data.</param>
    /// <param name="cancellationToken">The external cancellation token.</param>
    /// <returns>A read-only list of provider games.</returns>
    Task<IReadOnlyList<ProviderGame>> GetLibraryAsync(bool refreshExternal, CancellationToken cancellationToken = default)
        => GetLibraryAsync(cancellationToken);

    /// <summary>Launches the specified game.</summary>
    /// <param name="game">The game to launch.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The provider action result.</returns>
    Task<ProviderActionResult> LaunchAsync(ProviderGame game, CancellationToken cancellationToken = default);

    /// <summary>
    /// Installs the specified game.
    /// </summary>
    /// <param name="game">The game to install.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="installBasePath">Optional custom installation base path.</param>
    /// <param name="cancellationState">Optional cancellation state for pause/resume.</param>
    /// <returns>The provider action result.</returns>
    Task<ProviderActionResult> InstallAsync(
        ProviderGame game,
        IProgress<ProviderTaskProgress>? progress = null,
        CancellationToken cancellationToken = default,
        string? installBasePath = null,
        InstallCancellationState? cancellationState = null);

    /// <summary>Uninstalls the specified game.</summary>
    /// <param name="game">The game to uninstall.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The provider action result.</returns>
    Task<ProviderActionResult> UninstallAsync(ProviderGame game, CancellationToken cancellationToken = default);
}

/// <summary>
/// Base for storefronts that support only some operations: launch, install and uninstall default to
/// a completed NotSupported result instead of throwing, so callers can treat every provider the
/// same way.
/// </summary>
public abstract class GameProviderBase : IGameProvider
{
    public abstract ProviderInfo Info { get; }

    /// <summary>
    /// The only operation every provider must implement; the refresh overload below falls back to
    /// it.
    /// </summary>
    public abstract Task<IReadOnlyList<ProviderGame>> GetLibraryAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Default library timeout. Override in derived classes for custom timeout behavior.
    /// </summary>
    public virtual TimeSpan LibraryTimeout => TimeSpan.FromSeconds(30);

    /// <summary>
    /// Gets library with optional refresh of external providers (e.g., Steam Web API).
    /// Default implementation calls the base GetLibraryAsync.
    /// </summary>
    public virtual Task<IReadOnlyList<ProviderGame>> GetLibraryAsync(bool refreshExternal, CancellationToken cancellationToken = default)
        => GetLibraryAsync(cancellationToken);

    /// <summary>Launches the specified game.</summary>
    /// <param name="game">The game to launch.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The provider action result.</returns>
    public virtual Task<ProviderActionResult> LaunchAsync(ProviderGame game, CancellationToken cancellationToken = default)
        => Task.FromResult(ProviderActionResult.NotSupported(Info.Name + " ainda não oferece execução integrada."));

    /// <summary>
    /// Installs the specified game.
    /// </summary>
    /// <param name="game">The game to install.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <param name="installBasePath">Optional custom installation base path.</param>
    /// <param name="cancellationState">Optional cancellation state for pause/resume coordination.</param>
    /// <returns>The provider action result.</returns>
    public virtual Task<ProviderActionResult> InstallAsync(
        ProviderGame game,
        IProgress<ProviderTaskProgress>? progress = null,
        CancellationToken cancellationToken = default,
        string? installBasePath = null,
        InstallCancellationState? cancellationState = null)
        => Task.FromResult(ProviderActionResult.NotSupported(Info.Name + " ainda não oferece instalação integrada."));

    /// <summary>Uninstalls the specified game.</summary>
    /// <param name="game">The game to uninstall.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>The provider action result.</returns>
    public virtual Task<ProviderActionResult> UninstallAsync(ProviderGame game, CancellationToken cancellationToken = default)
        => Task.FromResult(ProviderActionResult.NotSupported(Info.Name + " ainda não oferece desinstalação integrada."));
}
