/*
 * Stores one device token string in a file and reads or deletes it. On Windows, the bytes go
 * through DPAPI with fixed entropy, scoped to the current user. On other systems, the UTF-8 bytes
 * are written unchanged and the file is limited to owner read and write. Reads return null for a
 * missing file, a DPAPI or I/O failure, or blank text.
 */
using System.Security.Cryptography;
using System.Text;
using Dalsavan.Application.Backend;
using Dalsavan.Infrastructure.Platform;

namespace Dalsavan.Infrastructure.Backend;

/// <summary>
/// Windows uses DPAPI. Other desktop OS fall back to a user-private file.
/// </summary>
internal sealed class BackendTokenStore : IBackendTokenStore
{
    /// <summary>
    /// Protect and Unprotect must use this same value; if it differs, Unprotect throws and GetAsync
    /// returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Dalsavan.Backend.Device");

    public async Task<string?> GetAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(AppDataPaths.BackendDeviceToken))
            {
                return null;
            }

            var encrypted = await File.ReadAllBytesAsync(AppDataPaths.BackendDeviceToken, cancellationToken);
            var raw = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser)
                : encrypted;
            var token = Encoding.UTF8.GetString(raw);
            return string.IsNullOrWhiteSpace(token) ? null : token;
        }
        catch (CryptographicException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    public async Task SaveAsync(string token, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        Directory.CreateDirectory(AppDataPaths.Root);
        var raw = Encoding.UTF8.GetBytes(token);
        var encrypted = OperatingSystem.IsWindows()
            ? ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser)
            : raw;
        await File.WriteAllBytesAsync(AppDataPaths.BackendDeviceToken, encrypted, cancellationToken);
        if (!OperatingSystem.IsWindows())
        {
            // This runs after the write, so the file already exists when its mode is set.
            File.SetUnixFileMode(
                AppDataPaths.BackendDeviceToken,
                UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // I/O errors are swallowed, so a file that cannot be deleted stays on disk without any
            // error.
            if (File.Exists(AppDataPaths.BackendDeviceToken))
            {
                File.Delete(AppDataPaths.BackendDeviceToken);
            }
        }
        catch (IOException)
        {
        }

        return Task.CompletedTask;
    }
}
