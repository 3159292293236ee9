/*
 * Keeps the user's hand-added games as one JSON list in a file and turns them into ProviderGame
 * entries that are always installed. Every read and every read-modify-write goes through one
 * SemaphoreSlim, so changes from this instance are applied one at a time to the whole list. Add,
 * Update and Remove hand a lambda to ChangeAsync. The file is rewritten only when that lambda
 * reports success. Launch looks the entry up again, because the per-entry arguments are not
 * carried on ProviderGame.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using Dalsavan.Application.Providers;
using Dalsavan.Domain.Catalog;
using Dalsavan.Infrastructure.Platform;

namespace Dalsavan.Infrastructure.Providers.Local;

/// <summary>
/// The games added by hand, kept as a JSON list in AppDataPaths.LocalGames. An entry needs an
/// executable that exists; its title defaults to the executable's name.
/// </summary>
public sealed class LocalGameLibrary : ILocalGameLibrary
{
    /// <summary>
    /// This gate is not reentrant. Code holding it must call ReadAsync directly, never
    /// GetEntriesAsync, or it would wait on itself.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<IReadOnlyList<LocalGameEntry>> GetEntriesAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await ReadAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// InstallPath is the executable's folder, and the entry's Arguments are not included.
    /// LaunchAsync looks them up again by id.
    /// </summary>
    public async Task<IReadOnlyList<ProviderGame>> GetGamesAsync(CancellationToken cancellationToken = default)
        => (await GetEntriesAsync(cancellationToken))
            .Select(static entry => new ProviderGame(
                StoreIds.Local,
                entry.Id,
                entry.Title,
                Installed: true,
                InstallPath: Path.GetDirectoryName(entry.ExecutablePath),
                LaunchTarget: entry.ExecutablePath))
            .ToArray();

    public Task<ProviderActionResult> AddAsync(
        string executablePath,
        string? title = null,
        string? arguments = null,
        CancellationToken cancellationToken = default)
        => ChangeAsync(entries =>
        {
            // The existence check uses the path as given. The stored path is then made absolute
            // against the current directory.
            if (MissingExecutable(executablePath) is { } failure)
            {
                return failure;
            }

            // The id is a new GUID written as 32 hex digits without hyphens. A blank title falls
            // back to the file name without extension, so "C:\Games\Foo.exe" becomes "Foo".
            var entry = new LocalGameEntry(
                Guid.NewGuid().ToString("N"),
                string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(executablePath) : title.Trim(),
                Path.GetFullPath(executablePath),
                arguments?.Trim() ?? string.Empty,
                DateTimeOffset.UtcNow);
            entries.Add(entry);
            return new ProviderActionResult(true, $"{entry.Title} adicionado.", ProviderId: StoreIds.Local);
        }, cancellationToken);

    public Task<ProviderActionResult> UpdateAsync(
        string id,
        string title,
        string executablePath,
        string? arguments = null,
        CancellationToken cancellationToken = default)
        => ChangeAsync(entries =>
        {
            // Checks run in order: unknown id, blank title, missing executable. The first failure
            // is returned and nothing is written. The id and the added time are kept.
            var index = entries.FindIndex(entry => entry.Id == id);
            if (index < 0)
            {
                return NotFound(id);
            }

            if (string.IsNullOrWhiteSpace(title))
            {
                return new ProviderActionResult(false, "Informe o título do jogo.", ProviderId: StoreIds.Local);
            }

            if (MissingExecutable(executablePath) is { } failure)
            {
                return failure;
            }

            entries[index] = entries[index] with
            {
                Title = title.Trim(),
                ExecutablePath = Path.GetFullPath(executablePath),
                Arguments = arguments?.Trim() ?? string.Empty,
            };
            return new ProviderActionResult(true, $"{entries[index].Title} atualizado.", ProviderId: StoreIds.Local);
        }, cancellationToken);

    public Task<ProviderActionResult> RemoveAsync(string id, CancellationToken cancellationToken = default)
        => ChangeAsync(entries => entries.RemoveAll(entry => entry.Id == id) > 0
            ? new ProviderActionResult(true, "Jogo removido.", ProviderId: StoreIds.Local)
            : NotFound(id), cancellationToken);

    public async Task<ProviderActionResult> LaunchAsync(ProviderGame game, CancellationToken cancellationToken = default)
    {
        // This takes the gate briefly to read the list. The process start below runs outside the
        // gate.
        var entry = (await GetEntriesAsync(cancellationToken)).FirstOrDefault(entry => entry.Id == game.ProviderGameId);
        if (entry is null)
        {
            return NotFound(game.ProviderGameId);
        }

        if (MissingExecutable(entry.ExecutablePath) is { } failure)
        {
            return failure;
        }

        try
        {
            // Shell execution is off, so the path is started directly as an executable. The
            // working directory is set to its folder for games that load files relative to it.
            // Disposing the Process only releases the handle, and the game keeps running.
            using var process = Process.Start(new ProcessStartInfo(entry.ExecutablePath, entry.Arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(entry.ExecutablePath),
            });
            return new ProviderActionResult(true, $"{entry.Title} iniciado.", ProviderId: StoreIds.Local);
        }
        catch (Win32Exception exception)
        {
            return new ProviderActionResult(false, $"Não foi possível iniciar {entry.Title}.", exception.Message, ProviderId: StoreIds.Local);
        }
    }

    /// <summary>
    /// A blank path counts as missing, and the rejected path is returned as the error detail.
    /// </summary>
    private static ProviderActionResult? MissingExecutable(string executablePath)
        => string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath)
            ? new ProviderActionResult(false, "Executável não encontrado.", Error: executablePath, ProviderId: StoreIds.Local)
            : null;

    private static ProviderActionResult NotFound(string id)
        => new(false, "Jogo local não encontrado.", Error: id, ProviderId: StoreIds.Local);

    /// <summary>Reads the list, applies the change and writes the list back when the change succeeded.</summary>
    private async Task<ProviderActionResult> ChangeAsync(
        Func<List<LocalGameEntry>, ProviderActionResult> change,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var entries = (await ReadAsync(cancellationToken)).ToList();
            // The change edits this list in place, and whatever it leaves is written back. A
            // failed result discards the edits because nothing is saved.
            var result = change(entries);
            if (result.Success)
            {
                Directory.CreateDirectory(AppDataPaths.Root);
                await File.WriteAllTextAsync(AppDataPaths.LocalGames, JsonSerializer.Serialize(entries), cancellationToken);
            }

            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The caller must already hold _gate. A missing file or JSON null yields an empty list.
    /// </summary>
    private static async Task<IReadOnlyList<LocalGameEntry>> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(AppDataPaths.LocalGames))
        {
            return [];
        }

        await using var stream = File.OpenRead(AppDataPaths.LocalGames);
        return await JsonSerializer.DeserializeAsync<List<LocalGameEntry>>(stream, cancellationToken: cancellationToken) ?? [];
    }
}
