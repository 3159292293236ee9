/*
 * Pulls download progress out of one line of text by running several independent regex matches and
 * merging their results into a DownloadProgressInfo. The matches run in a fixed order, so later
 * ones overwrite earlier fields: a "Downloaded:" label replaces the downloaded bytes from a size
 * pair, "Install size:" replaces the total, and a plain percentage replaces the "Progress:"
 * percent. Sizes with units go through TryParseBytes, which converts them to whole bytes. Lines
 * yielding nothing usable return null.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Dalsavan.Infrastructure.Providers;

/// <summary>Best-effort parser for plain-text download progress lines.</summary>
internal static partial class DownloadProgressParser
{
    /// <summary>
    /// Units are looked up case-insensitively, so "kib" and "KiB" both resolve. Plain units are
    /// decimal (powers of 1000) and the "i" units are binary (powers of 1024).
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> UnitMultipliers = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
    {
        ["B"] = 1d,
        ["KB"] = 1000d,
        ["KIB"] = 1024d,
        ["MB"] = 1000d * 1000d,
        ["MIB"] = 1024d * 1024d,
        ["GB"] = 1000d * 1000d * 1000d,
        ["GIB"] = 1024d * 1024d * 1024d,
        ["TB"] = 1000d * 1000d * 1000d * 1000d,
        ["TIB"] = 1024d * 1024d * 1024d * 1024d,
    };

    public static DownloadProgressInfo? TryParse(string line)
    {
        var text = line.Trim();
        if (text.Length == 0)
        {
            return null;
        }

        long? downloadedBytes = null;
        long? totalBytes = null;
        double? percent = null;
        double? speedBytesPerSecond = null;

        // Matches forms like "12.5 MiB / 100 MiB" or "12.5 MiB of 100 MiB". Both bytes are set
        // only when both sides parse.
        var sizePair = SizePairRegex().Match(text);
        if (sizePair.Success
            && TryParseBytes(sizePair.Groups[1].Value, sizePair.Groups[2].Value, out var pairDownloaded)
            && TryParseBytes(sizePair.Groups[3].Value, sizePair.Groups[4].Value, out var pairTotal))
        {
            downloadedBytes = pairDownloaded;
            totalBytes = pairTotal;
        }

        // Expects a percent followed by raw integer byte counts with no unit, such as "Progress:
        // 42.5 1000/2000". A match overwrites the size pair's values.
        var gogProgress = GogProgressRegex().Match(text);
        if (gogProgress.Success
            && double.TryParse(gogProgress.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var gogPercent)
            && long.TryParse(gogProgress.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var gogDownloaded)
            && long.TryParse(gogProgress.Groups[3].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var gogTotal))
        {
            percent = Math.Clamp(gogPercent, 0d, 100d);
            downloadedBytes = gogDownloaded;
            totalBytes = gogTotal;
        }

        var downloaded = DownloadedRegex().Match(text);
        if (downloaded.Success && TryParseBytes(downloaded.Groups[1].Value, downloaded.Groups[2].Value, out var bytesFromLabel))
        {
            downloadedBytes = bytesFromLabel;
        }

        var installSize = InstallSizeRegex().Match(text);
        if (installSize.Success && TryParseBytes(installSize.Groups[1].Value, installSize.Groups[2].Value, out var bytesFromInstall))
        {
            totalBytes = bytesFromInstall;
        }

        var speed = SpeedRegex().Match(text);
        if (speed.Success && TryParseBytes(speed.Groups[1].Value, speed.Groups[2].Value, out var bytesFromSpeed))
        {
            speedBytesPerSecond = bytesFromSpeed;
        }

        // Applied last among the percent sources, so a bare "NN%" takes precedence over the
        // "Progress:" percent.
        var percentMatch = PercentRegex().Match(text);
        if (percentMatch.Success
            && double.TryParse(percentMatch.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedPercent))
        {
            percent = Math.Clamp(parsedPercent, 0d, 100d);
        }

        // Falls back to computing the percent from bytes. For example, 50 MB of 200 MB gives
        // 50,000,000 * 100 / 200,000,000 = 25. A downloaded count of zero leaves the percent null
        // rather than 0.
        if (!percent.HasValue && downloadedBytes.HasValue && downloadedBytes.Value > 0 && totalBytes.HasValue && totalBytes.Value > 0)
        {
            percent = Math.Clamp(downloadedBytes.Value * 100d / totalBytes.Value, 0d, 100d);
        }

        // Unrelated lines yield null rather than a record with every field empty.
        if (!percent.HasValue && !downloadedBytes.HasValue && !totalBytes.HasValue && !speedBytesPerSecond.HasValue)
        {
            return null;
        }

        return new DownloadProgressInfo(percent, downloadedBytes, totalBytes, speedBytesPerSecond);
    }

    /// <summary>
    /// A comma is swapped for a dot so "1,5" reads as 1.5 under the invariant culture. With KiB
    /// this gives 1.5 * 1024 = 1536 bytes. An unknown unit or an unparsable number returns false.
    /// </summary>
    private static bool TryParseBytes(string value, string unit, out long bytes)
    {
        bytes = 0;
        if (!double.TryParse(value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            || !UnitMultipliers.TryGetValue(unit, out var multiplier))
        {
            return false;
        }

        var raw = number * multiplier;
        // Negative, NaN or infinite products are rejected.
        if (double.IsNaN(raw) || double.IsInfinity(raw) || raw < 0)
        {
            return false;
        }

        // Products at or above long.MaxValue saturate instead of overflowing the cast. Smaller
        // values are rounded to the nearest byte.
        bytes = raw >= long.MaxValue ? long.MaxValue : (long)Math.Round(raw);
        return true;
    }

    [GeneratedRegex(
        @"(\d+(?:[.,]\d+)?)\s*(B|KB|KiB|MB|MiB|GB|GiB|TB|TiB)\s*(?:/|of)\s*(\d+(?:[.,]\d+)?)\s*(B|KB|KiB|MB|MiB|GB|GiB|TB|TiB)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex SizePairRegex();

    [GeneratedRegex(@"Progress:\s*(\d+(?:[.,]\d+)?)\s+(\d+)\s*/\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex GogProgressRegex();

    [GeneratedRegex(@"Downloaded:\s*(\d+(?:[.,]\d+)?)\s*(B|KB|KiB|MB|MiB|GB|GiB|TB|TiB)", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex DownloadedRegex();

    [GeneratedRegex(@"Install size:\s*(\d+(?:[.,]\d+)?)\s*(B|KB|KiB|MB|MiB|GB|GiB|TB|TiB)", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex InstallSizeRegex();

    /// <summary>
    /// Spaces are allowed around the slash, so both "3.2 MB/s" and "3.2 MB / s" match.
    /// </summary>
    [GeneratedRegex(@"(\d+(?:[.,]\d+)?)\s*(B|KB|KiB|MB|MiB|GB|GiB|TB|TiB)\s*/\s*s", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex SpeedRegex();

    /// <summary>
    /// Allows one to three digits before an optional decimal part.
    /// </summary>
    [GeneratedRegex(@"(\d{1,3}(?:[.,]\d+)?)\s*%", RegexOptions.Compiled)]
    private static partial Regex PercentRegex();
}
