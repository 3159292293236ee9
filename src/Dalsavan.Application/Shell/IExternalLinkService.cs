/*
 * Opens a URL or a folder path, each reporting its outcome as a bool.
 */
namespace Dalsavan.Application.Shell;

public interface IExternalLinkService
{
    Task<bool> OpenAsync(string url, CancellationToken cancellationToken = default);
    Task<bool> OpenFolderAsync(string path, CancellationToken cancellationToken = default);
}
