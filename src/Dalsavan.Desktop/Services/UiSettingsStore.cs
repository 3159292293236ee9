/*
 * Keeps UI preferences in memory, loads them once from a JSON file at construction, and writes the
 * whole set back after every setter call. All reads and writes of the in-memory object go through
 * one lock. Each save serializes under that lock to a temporary file, then moves it over the real
 * file. Load and save failures are swallowed, so a missing or unreadable file yields defaults.
 */
using System.Text.Json;
using Dalsavan.Infrastructure.Platform;

namespace Dalsavan.Desktop.Services;

public sealed class UiSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private UiSettings _settings;
    private readonly object _gate = new();

    public UiSettingsStore()
    {
        _settings = Load();
    }

    public string? WishlistSort
    {
        get { lock (_gate) return _settings.WishlistSort; }
        // The lock covers only the assignment; Save runs afterwards and takes the lock again while
        // serializing.
        set { lock (_gate) _settings.WishlistSort = value; Save(); }
    }

    public string? DealsSort
    {
        get { lock (_gate) return _settings.DealsSort; }
        set { lock (_gate) _settings.DealsSort = value; Save(); }
    }

    public string[]? DealsStores
    {
        // Both the getter and the setter copy the array, so changing an array after passing or
        // receiving it does not alter the stored settings.
        get { lock (_gate) return _settings.DealsStores?.ToArray(); }
        set { lock (_gate) _settings.DealsStores = value is null ? null : [.. value]; Save(); }
    }

    public string[]? LibraryStoresV2
    {
        get { lock (_gate) return _settings.LibraryStoresV2?.ToArray(); }
        set { lock (_gate) _settings.LibraryStoresV2 = value is null ? null : [.. value]; Save(); }
    }

    /// <summary>
    /// Per-provider install base dir override. Returns null if the
    /// provider has no override.
    /// </summary>
    public string? GetInstallBasePath(string providerId)
    {
        // Keys are lower-cased on both write and read, so "Abc" and "abc" reach the same entry
        // "abc" even when the dictionary came from JSON with the default case-sensitive comparer.
        lock (_gate) return _settings.InstallBasePaths?.GetValueOrDefault(providerId.ToLowerInvariant());
    }

    public void SetInstallBasePath(string providerId, string? path)
    {
        lock (_gate)
        {
            _settings.InstallBasePaths ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _settings.InstallBasePaths[providerId.ToLowerInvariant()] = path!;
        }
        Save();
    }

    private UiSettings Load()
    {
        try
        {
            if (!File.Exists(AppDataPaths.UiSettings)) return new UiSettings();
            return JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(AppDataPaths.UiSettings)) ?? new UiSettings();
        }
        catch { return new UiSettings(); }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(AppDataPaths.Root);
            var tmp = AppDataPaths.UiSettings + ".tmp";
            lock (_gate) File.WriteAllText(tmp, JsonSerializer.Serialize(_settings, JsonOptions));
            // The settings file is replaced only after the full JSON has been written to the .tmp
            // file.
            File.Move(tmp, AppDataPaths.UiSettings, overwrite: true);
        }
        catch { }
    }

    private sealed class UiSettings
    {
        public string? WishlistSort { get; set; }
        public string? DealsSort { get; set; }
        public string[]? DealsStores { get; set; }
        public string[]? LibraryStoresV2 { get; set; }

        // Per-provider install base dir overrides.
        // Key = lower-cased providerId, value = chosen base dir.
        public Dictionary<string, string>? InstallBasePaths { get; set; }
    }
}
