/*
 * Keeps the app running in the tray: closing hides the window and raises HiddenToTray unless
 * ExitApplication set its flag first, and ShowFromTray brings the window back to the front. The
 * window also hosts a trailer overlay that Escape dismisses. Clicking the already-selected
 * navigation entry calls ActivateNavigation on the view model. On Windows, once the window opens,
 * it asks the window manager for a dark title bar.
 */
using Dalsavan.Desktop.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Dalsavan.Desktop.ViewModels.Components;
using Dalsavan.Desktop.ViewModels.GameDetails;
using Dalsavan.Desktop.Views.GameDetails;
using System;
using System.Runtime.InteropServices;

namespace Dalsavan.Desktop.Views;

public partial class MainWindow : Window
{
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaUseImmersiveDarkModeLegacy = 19;

    private bool _exitRequested;
    private bool _shownFromTray;

    public bool WasShownFromTray => _shownFromTray;
    public event EventHandler? HiddenToTray;

    public MainWindow()
    {
        InitializeComponent();
        // Tunnel routing with handledEventsToo lets this handler see the press before the list
        // handles it, so SelectedItem still holds the earlier selection when it is compared.
        NavigationList.AddHandler(PointerPressedEvent, OnNavigationPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        Opened += (_, _) => ApplyWindowsTitleBarTheme();
    }

    public void ShowFromTray()
    {
        _shownFromTray = true;
        Show();
        WindowState = WindowState.Normal;
        // Setting Topmost on and then off raises the window above others without leaving it pinned
        // there.
        Topmost = true;
        Topmost = false;
        Activate();

        if (OperatingSystem.IsWindows())
        {
            var platformHandle = TryGetPlatformHandle();
            // A missing platform handle becomes 0, which means there is no native window to call
            // into.
            var handle = platformHandle?.Handle ?? 0;
            if (handle != 0)
                SetForegroundWindow(handle);
        }
    }

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int valueSize);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);

    public void ExitApplication()
    {
        _exitRequested = true;
        Close();
    }

    public void ShowTrailer(GameVideoViewModel video)
    {
        TrailerOverlayHost.Content = new TrailerOverlay(video, CloseTrailer);
        TrailerOverlayHost.IsVisible = true;
    }

    private void CloseTrailer()
    {
        TrailerOverlayHost.Content = null;
        TrailerOverlayHost.IsVisible = false;
    }

    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        if (_exitRequested)
            return;

        // Cancelling the close keeps the window alive so the tray can show it again.
        e.Cancel = true;
        Hide();
        HiddenToTray?.Invoke(this, EventArgs.Empty);
    }

    private void OnNavigationPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not ListBox listBox ||
            !e.GetCurrentPoint(listBox).Properties.IsLeftButtonPressed ||
            e.Source is not Control source)
        {
            return;
        }

        // The press usually lands on content inside the item, so the nearest ListBoxItem ancestor
        // is used.
        var item = source as ListBoxItem ?? source.FindAncestorOfType<ListBoxItem>();
        if (item?.DataContext is not NavigationItem navigationItem ||
            listBox.SelectedItem != navigationItem ||
            DataContext is not MainViewModel viewModel)
        {
            return;
        }

        viewModel.ActivateNavigation(navigationItem.Key);
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && TrailerOverlayHost.IsVisible)
        {
            CloseTrailer();
            e.Handled = true;
        }
    }

    private void ApplyWindowsTitleBarTheme()
    {
        if (!OperatingSystem.IsWindows())
            return;

        var platformHandle = TryGetPlatformHandle();
        var handle = platformHandle?.Handle ?? 0;
        if (handle == 0)
            return;

        var enabled = 1;
        var result = DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref enabled, sizeof(int));
        // If the first attribute id is rejected (nonzero result), the legacy id is tried with the
        // same value, and its own result is ignored.
        if (result != 0)
            DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkModeLegacy, ref enabled, sizeof(int));
    }
}
