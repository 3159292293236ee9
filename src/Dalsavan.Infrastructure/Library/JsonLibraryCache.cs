using System.Text.Json;
using Dalsavan.Application.Library;
using Dalsavan.Infrastructure.Platform;

namespace Dalsavan.Infrastructure.Library;

/// <summary>
/// Keeps the last library snapshot as JSON in AppDataPaths.LibraryCache; an unreadable file counts
/// as no snapshot.
/// </summary>
public sealed class JsonLibraryCache : ILibraryCache
{
    public async Task<LibrarySnapshot?> LoadAsync(CancellationToken cancellationToken = default)
    {
        var path = AppDataPaths.LibraryCache;
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<LibrarySnapshot>(stream, cancellationToken: cancellationToken);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public async Task SaveAsync(LibrarySnapshot snapshot, CancellationToken cancellationToken = default)
    {
        var path = AppDataPaths.LibraryCache;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + ".tmp";
        await using (var stream = File.Create(temporary))
        {
            await JsonSerializer.SerializeAsync(stream, snapshot, cancellationToken: cancellationToken);
        }

        File.Move(temporary, path, overwrite: true);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        File.Delete(AppDataPaths.LibraryCache);
        return Task.CompletedTask;
    }
}
