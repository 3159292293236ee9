/*
 * Shows a notification by running notify-send with the app name, title and message as separate
 * arguments, then waits for it to exit. On any system other than Linux it returns at once and does
 * nothing. A process that fails to start or exits non-zero surfaces as InvalidOperationException.
 */
using System.Diagnostics;

namespace Dalsavan.Desktop.Services;

/// <summary>Desktop notifications through the system's notification daemon (notify-send on Linux).</summary>
public sealed class NativeNotificationService : INotificationService
{
    public async Task ShowAsync(string title, string message)
    {
        if (!OperatingSystem.IsLinux())
        {
            return;
        }

        var start = new ProcessStartInfo("notify-send") { UseShellExecute = false };
        start.ArgumentList.Add("--app-name=Dalsavan");
        start.ArgumentList.Add(title);
        start.ArgumentList.Add(message);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("notify-send did not start.");
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"notify-send exited with code {process.ExitCode}.");
        }
    }
}
