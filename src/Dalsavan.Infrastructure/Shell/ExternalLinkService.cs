using System.Diagnostics;
using Dalsavan.Application.Shell;

namespace Dalsavan.Infrastructure.Shell;

/// <summary>
/// Opens links and folders with the desktop's handler: xdg-open on Linux, open on macOS, the shell
/// on Windows. False when the handler cannot start or exits with an error.
/// </summary>
internal sealed class ExternalLinkService : IExternalLinkService
{
    public Task<bool> OpenAsync(string url, CancellationToken cancellationToken = default) => OpenWithHandlerAsync(url, cancellationToken);

    public Task<bool> OpenFolderAsync(string path, CancellationToken cancellationToken = default) =>
        OpenWithHandlerAsync(Path.GetFullPath(path), cancellationToken);

    private static async Task<bool> OpenWithHandlerAsync(string target, CancellationToken cancellationToken)
    {
        var startInfo = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(target) { UseShellExecute = true }
            : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open", [target]);
        try
        {
            using var process = Process.Start(startInfo);
            // The Windows shell may hand the target to a running program and give no process back.
            if (process is null)
                return OperatingSystem.IsWindows();
            if (OperatingSystem.IsWindows())
                return true;
            await process.WaitForExitAsync(cancellationToken);
            return process.ExitCode == 0;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
