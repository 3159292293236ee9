namespace Dalsavan.Infrastructure.Providers;

/// <summary>
/// What one progress line said; each value is null when the line did not give it.
/// </summary>
internal sealed record DownloadProgressInfo(double? Percent, long? DownloadedBytes, long? TotalBytes, double? BytesPerSecond);
