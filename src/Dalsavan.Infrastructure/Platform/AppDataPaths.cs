namespace Dalsavan.Infrastructure.Platform;

/// <summary>
/// Every file and folder Dalsavan keeps, all under one root: DALSAVAN_DATA_DIR when it is set,
/// otherwise "Dalsavan" in the user's local application data folder. Read on each access, so a
/// process that changes the setting sees the new root.
/// </summary>
public static class AppDataPaths
{
    public static string Root
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable("DALSAVAN_DATA_DIR");
            return string.IsNullOrWhiteSpace(configured)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalsavan")
                : Path.GetFullPath(configured);
        }
    }

    public static string CacheRoot => Path.Combine(Root, "cache");
    public static string Logs => Path.Combine(Root, "logs");
    public static string Diagnostics => Path.Combine(Root, "diagnostics");
    public static string Tools => Path.Combine(Root, "tools");
    public static string BackendDeviceToken => Path.Combine(Root, "backend-device.token");
    public static string FeaturedCache => Path.Combine(CacheRoot, "featured.json");
    public static string UiSettings => Path.Combine(Root, "ui-settings.json");
    public static string LocalGames => Path.Combine(Root, "local-games.json");
    public static string LibraryCache => Path.Combine(CacheRoot, "library.json");
    public static string Downloads => Path.Combine(Root, "downloads.json");
    public static string GogCredentials => Path.Combine(Root, "gog-credentials.json");
    public static string TrayNotificationShown => Path.Combine(Root, "tray-notification-shown");
    public static string RegionSettings => Path.Combine(Root, "region-settings.json");
    public static string Wishlist => Path.Combine(Root, "wishlist.json");
    public static string NileExecutable => ToolExecutable("nile");
    public static string NileVersionFile => Path.Combine(Tools, "nile", "version.txt");
    public static string LegendaryExecutable => ToolExecutable("legendary");
    public static string LegendaryVersionFile => Path.Combine(Tools, "legendary", "version.txt");
    public static string GogdlExecutable => ToolExecutable("gogdl");
    public static string GogdlVersionFile => Path.Combine(Tools, "gogdl", "version.txt");

    private static string ToolExecutable(string name) =>
        Path.Combine(Tools, name, OperatingSystem.IsWindows() ? name + ".exe" : name);
}
