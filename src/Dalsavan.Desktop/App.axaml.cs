/*
 * Builds the dependency-injection container once Avalonia finishes initializing, logs startup
 * details and sends unhandled and unobserved exceptions to the file logger, then creates the main
 * window bound to a view model. The tray handlers reopen the window or exit it, and exit first
 * asks what to do with active downloads. A background thread waits on the single-instance signal
 * and posts each wake-up to the UI thread to show the window. A "--background" argument hides the
 * window just after it opens. The static Services property is null until
 * OnFrameworkInitializationCompleted assigns it, and every handler here reads it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.Services;
using Dalsavan.Desktop.ViewModels;
using Dalsavan.Desktop.Views;
using Dalsavan.Desktop.Views.Downloads;
using Dalsavan.Infrastructure;
using Dalsavan.Infrastructure.Platform;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dalsavan.Desktop;

public class App : Avalonia.Application
{
    private MainViewModel? _viewModel;
    private MainWindow? _mainWindow;

    /// <summary>
    /// Assigned once in OnFrameworkInitializationCompleted, so anything reading it before then gets
    /// null despite the non-nullable type.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnTrayIconClicked(object? sender, EventArgs e)
    {
        _mainWindow?.ShowFromTray();
    }

    private void OnTrayOpenClicked(object? sender, EventArgs e)
    {
        _mainWindow?.ShowFromTray();
    }

    private async void OnTrayExitClicked(object? sender, EventArgs e)
    {
        var downloads = Services.GetRequiredService<DownloadCenter>();
        // Without a main window the dialog is skipped, and the app exits even while downloads are
        // active.
        if (downloads.HasActiveDownloads)
        {
            // Copied into a local so the null check and ShowDialog use the same reference.
            var mainWindow = _mainWindow;
            if (mainWindow is not null)
            {
                var action = await new DownloadsExitWindow().ShowDialog<DownloadsExitAction>(mainWindow);
                // Stay keeps the app running; Pause pauses every download and Cancel cancels
                // them before exiting.
                if (action == DownloadsExitAction.Stay)
                {
                    return;
                }

                // Any answer other than Stay or Pause falls through to cancelling.
                if (action == DownloadsExitAction.Pause)
                {
                    await downloads.PauseAllAsync();
                }
                else
                {
                    await downloads.CancelAllAsync();
                }
            }
        }

        _mainWindow?.ExitApplication();
    }

    private async void OnWindowHiddenToTray(object? sender, EventArgs e)
    {
        // The marker file makes the minimized-to-tray notice appear only until it has been written
        // once; after that, every later hide returns here.
        if (File.Exists(AppDataPaths.TrayNotificationShown))
        {
            return;
        }

        // Failures from the notification or the write are swallowed, and if the write fails the
        // notice shows again on the next hide.
        try
        {
            var notifications = Services.GetRequiredService<INotificationService>();
            await notifications.ShowAsync(LocalizationService.Instance.Get("Tray.MinimizedTitle"), LocalizationService.Instance.Get("Tray.MinimizedMessage"));
            // Only the file's existence is checked later; its content is the current UTC time in
            // round-trip "O" format.
            await File.WriteAllTextAsync(AppDataPaths.TrayNotificationShown, DateTimeOffset.UtcNow.ToString("O"));
        }
        catch
        {
        }
    }

    /// <summary>The program's services, as the running program and the tests build them.</summary>
    internal static ServiceProvider BuildServices()
    {
        var collection = new ServiceCollection();
        collection.AddLogging(builder =>
        {
            builder.SetMinimumLevel(LogLevel.Information);
            // With the minimum at Information, debug and trace entries are dropped for this file
            // provider as well.
            builder.AddProvider(new Dalsavan.Infrastructure.Logging.FileLoggerProvider(AppDataPaths.Logs));
        });
        collection.AddDalsavanInfrastructure();
        collection.AddSingleton<INotificationService, NativeNotificationService>();
        collection.AddSingleton<UiSettingsStore>();
        collection.AddSingleton<IProviderLoginPrompt, ProviderLoginPromptService>();
        collection.AddSingleton<UpdateService>();
        collection.AddSingleton<WishlistMonitorService>();
        collection.AddSingleton<WishlistBackendSyncService>();
        collection.AddSingleton<GameSessionTracker>();
        collection.AddSingleton<DownloadStore>();
        collection.AddSingleton<DownloadCenter>();
        collection.AddSingleton<DiagnosticService>();
        collection.AddSingleton<IFolderPicker, FolderPickerService>();
        collection.AddSingleton<IAutostartService, AutostartService>();
        collection.AddSingleton<SteamLinkService>();
        collection.AddSingleton<GoogleLinkService>();
        // Transient, but resolved only once, in OnFrameworkInitializationCompleted.
        collection.AddTransient<MainViewModel>();
        return collection.BuildServiceProvider();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Must come first, because the logger and the view model below are resolved through
        // Services.
        Services = BuildServices();
        var diagnosticsLogger = Services.GetRequiredService<ILogger<App>>();
        diagnosticsLogger.LogInformation(
            "Dalsavan iniciado. Versão={Version}; OS={OS}; Runtime={Runtime}",
            typeof(App).Assembly.GetName().Version?.ToString(),
            Environment.OSVersion,
            System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription);
        // ExceptionObject may not be an Exception, in which case the entry is logged with a null
        // exception.
        AppDomain.CurrentDomain.UnhandledException += (_, args) => diagnosticsLogger.LogError(args.ExceptionObject as Exception, "Exceção não tratada no processo.");
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            diagnosticsLogger.LogError(args.Exception, "Exceção não observada em uma tarefa.");
            // Marking it observed stops the runtime from escalating the exception after it is
            // logged.
            args.SetObserved();
        };

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var viewModel = Services.GetRequiredService<MainViewModel>();
            var window = new MainWindow
            {
                DataContext = viewModel
            };
            _viewModel = viewModel;
            _mainWindow = window;
            window.HiddenToTray += OnWindowHiddenToTray;
            var signal = Program.SingleInstanceSignal;
            if (signal is not null)
            {
                // A background thread does not keep the process alive. Each time the signal is
                // set, ShowFromTray is posted to the UI thread because the window may only be
                // touched there. Any exception from the wait ends the loop silently.
                new Thread(() =>
                {
                    try
                    {
                        while (signal.WaitOne())
                        {
                            Dispatcher.UIThread.Post(() => _mainWindow?.ShowFromTray());
                        }
                    }
                    catch (Exception)
                    {
                    }
                })
                { IsBackground = true, Name = "Dalsavan single instance" }.Start();
            }

            desktop.MainWindow = window;
            // Disposing the provider also disposes the disposable singletons it created.
            desktop.ShutdownRequested += (_, _) =>
            {
                (Services as IDisposable)?.Dispose();
            };
            // The match ignores case, so "--Background" also counts. Null Args means the window
            // starts visible.
            var startHidden = desktop.Args is not null && desktop.Args.Any(argument => string.Equals(argument, "--background", StringComparison.OrdinalIgnoreCase));
            window.Opened += async (_, _) =>
            {
                if (startHidden)
                {
                    // Posted at Background priority so the hide runs after opening completes. The
                    // WasShownFromTray check keeps the window visible if ShowFromTray already ran.
                    Dispatcher.UIThread.Post(() =>
                    {
                        if (!window.WasShownFromTray)
                        {
                            window.Hide();
                        }
                    }, DispatcherPriority.Background);
                }

                // Runs whether or not the window is being hidden, so startup work proceeds in
                // background mode too.
                await viewModel.InitializeAsync();
            };
        }

        base.OnFrameworkInitializationCompleted();
    }
}
