using System.Globalization;
using System.Text.Json;
using Dalsavan.Application.Pricing;
using Dalsavan.Infrastructure.Platform;

namespace Dalsavan.Infrastructure.Pricing;

/// <summary>
/// The price region kept in AppDataPaths.RegionSettings; until one is saved, the machine's region.
/// </summary>
internal sealed class RegionSettingsStore : IRegionSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public async Task<RegionSettings> GetAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await using var stream = File.OpenRead(AppDataPaths.RegionSettings);
            var stored = await JsonSerializer.DeserializeAsync<RegionSettings>(stream, JsonOptions, cancellationToken);
            if (stored is not null && !string.IsNullOrWhiteSpace(stored.GlobalRegion))
            {
                return stored with { StoreRegions = stored.StoreRegions ?? new Dictionary<string, string>() };
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
        }

        return new RegionSettings(DetectRegion(), new Dictionary<string, string>());
    }

    public async Task SaveAsync(RegionSettings settings, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(AppDataPaths.Root);
        var temporary = AppDataPaths.RegionSettings + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(settings, JsonOptions), cancellationToken);
        File.Move(temporary, AppDataPaths.RegionSettings, overwrite: true);
    }

    /// <summary>
    /// The current culture's country when it is a known region, else Brazil, the program's home market.
    /// </summary>
    public string DetectRegion()
    {
        try
        {
            return RegionCatalog.Find(RegionInfo.CurrentRegion.TwoLetterISORegionName)?.Code ?? "BR";
        }
        catch (ArgumentException)
        {
            return "BR";
        }
    }
}
