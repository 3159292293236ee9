/*
 * Immutable records describing a provider's state and capabilities, the outcome of a provider
 * action, and progress for long provider tasks. IsAccountLinked falls back to IsConnected when
 * AccountLinked is null.
 */
namespace Dalsavan.Application.Providers;

public sealed record ProviderInfo(
    string Id,
    string Name,
    string AccentColor,
    bool IsDemo,
    bool IsConnected,
    ProviderCapabilities Capabilities,
    string? AccountName = null,
    string? Detail = null,
    bool? AccountLinked = null)
{
    /// <summary>
    /// Each Can property is true only when that capability bit is set in Capabilities.
    /// </summary>
    public bool CanLaunch => Capabilities.HasFlag(ProviderCapabilities.Launch);
    public bool CanInstall => Capabilities.HasFlag(ProviderCapabilities.Install);
    public bool CanUninstall => Capabilities.HasFlag(ProviderCapabilities.Uninstall);
    /// <summary>True when account/store link exists (not "signed in to Dalsavan").</summary>
    public bool IsAccountLinked => AccountLinked ?? IsConnected;
}

public sealed record ProviderActionResult(
    bool Success,
    string Message,
    string? Error = null,
    string? InstallPath = null,
    string? ProviderId = null)
{
    /// <summary>
    /// Ok gives Success true and NotSupported gives Success false; both leave Error, InstallPath
    /// and ProviderId null.
    /// </summary>
    public static ProviderActionResult Ok(string message) => new(true, message);
    public static ProviderActionResult NotSupported(string message) => new(false, message);
}

public sealed record ProviderTaskProgress(
    string Stage,
    double? Percent = null,
    string? Detail = null,
    long? BytesDownloaded = null,
    long? BytesTotal = null,
    double? BytesPerSecond = null);
