/*
 * Keeps the download list as an indented JSON array in one app-data file, behind a lock so that
 * loads and saves on one instance never overlap. Save writes a temporary sibling file first and
 * then moves it over the real one, so a reader never sees a half-written list.
 */
using Dalsavan.Infrastructure.Platform;
using System.Text.Json;

namespace Dalsavan.Desktop.Services;

public sealed record DownloadRecord(
    string GameId, string Title, string MatchKey, string StoreId, string ProviderId,
    string ProviderGameId, string CoverUrl, string BasePath, string State,
    string Status, double Progress, DateTimeOffset CreatedAt);

public sealed class DownloadStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly object _gate = new();

    public IReadOnlyList<DownloadRecord> Load()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(AppDataPaths.Downloads))
                {
                    return [];
                }

                var json = File.ReadAllText(AppDataPaths.Downloads);
                // A missing file, a JSON null, or any read or parse error all come back as an
                // empty list.
                return JsonSerializer.Deserialize<DownloadRecord[]>(json, JsonOptions) ?? [];
            }
            catch
            {
                return [];
            }
        }
    }

    public void Save(IEnumerable<DownloadRecord> records)
    {
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(AppDataPaths.Root);
                var tempPath = AppDataPaths.Downloads + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(records.ToArray(), JsonOptions));
                // Any failure is ignored, and the previously saved file stays as it was.
                File.Move(tempPath, AppDataPaths.Downloads, overwrite: true);
            }
            catch
            {
            }
        }
    }
}
