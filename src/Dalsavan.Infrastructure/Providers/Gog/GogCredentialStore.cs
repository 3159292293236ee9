/*
 * Saves and loads the GOG sign-in as JSON at a fixed application-data path. Load returns null when
 * nothing has been saved. Save creates the folder first and, outside Windows, limits the file to
 * owner read and write.
 */
using System.Text.Json;
using Dalsavan.Infrastructure.Platform;

namespace Dalsavan.Infrastructure.Providers.Gog;

/// <summary>
/// The saved GOG sign-in (AppDataPaths.GogCredentials), a JSON file only the user can read.
/// </summary>
internal static class GogCredentialStore
{
    public static async Task<GogCredentials?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(AppDataPaths.GogCredentials))
            return null;
        await using var stream = File.OpenRead(AppDataPaths.GogCredentials);
        // The result is null both when the file is missing and when it holds the JSON literal
        // null.
        return await JsonSerializer.DeserializeAsync<GogCredentials>(stream, cancellationToken: cancellationToken);
    }

    public static async Task SaveAsync(GogCredentials credentials, CancellationToken cancellationToken = default)
    {
        // The data root may not exist before the first save, and WriteAllTextAsync does not create
        // folders.
        Directory.CreateDirectory(AppDataPaths.Root);
        await File.WriteAllTextAsync(AppDataPaths.GogCredentials, JsonSerializer.Serialize(credentials), cancellationToken);
        // The mode is applied after the write, to the file just replaced, and only on Unix-like
        // systems.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(AppDataPaths.GogCredentials, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}
