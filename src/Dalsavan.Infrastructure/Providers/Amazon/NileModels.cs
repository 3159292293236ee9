/*
 * Declares the error raised when nile is absent, plus records describing an installed executable
 * and a downloadable release.
 */
using Dalsavan.Domain.Common;

namespace Dalsavan.Infrastructure.Providers.Amazon;

internal sealed class NileNotInstalledException()
    : ProviderSyncException(null);

internal sealed record NileInstallation(string ExecutablePath, string Version, bool IsManaged);

internal sealed record NileRelease(string Version, string AssetName, Uri DownloadUri, string Sha256, long Size);
