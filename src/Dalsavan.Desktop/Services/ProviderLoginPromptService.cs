using Dalsavan.Desktop.Views.Settings;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace Dalsavan.Desktop.Services;

/// <summary>
/// Desktop implementation of <see cref="IProviderLoginPrompt"/>. Locates the
/// application's main Avalonia window at call time and shows a modal child
/// window owned by it.
/// </summary>
public sealed class ProviderLoginPromptService : IProviderLoginPrompt
{
    /// <summary>
    /// Returns null when no desktop main window exists, when the window is closed by cancellation,
    /// or when the dialog yields no value.
    /// </summary>
    public async Task<string?> PromptAsync(
        ProviderLoginPrompt prompt,
        CancellationToken cancellationToken = default)
    {
        var owner = (Avalonia.Application.Current?.ApplicationLifetime
                        as IClassicDesktopStyleApplicationLifetime)
                        ?.MainWindow;
        if (owner is null) return null;

        var window = new ProviderLoginWindow(prompt);
        // Cancellation may fire on any thread, so the close is posted to the UI thread; disposing
        // the registration after the dialog stops a late cancel closing a finished window.
        using var registration = cancellationToken.Register(() =>
            Dispatcher.UIThread.Post(window.Close));
        return await window.ShowDialog<string?>(owner);
    }
}
