/*
 * Builds a diagnostics archive from the user's description and an include-logs choice, either only
 * saving it locally or also sending it, then reveals its folder. Export and send both call
 * DiagnosticService, show a localized status, and store the archive path in _lastPath. The
 * open-folder handler reads that path, so opening only works after one of them succeeds. Each
 * action disables its own button while it runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dalsavan.Desktop.Services;
using Dalsavan.Desktop.Localization;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavan.Desktop.Views.Settings;

public partial class DiagnosticsWindow : Window {
    private readonly DiagnosticService _service;
    /// <summary>
    /// Path of the archive from the latest successful export or send; while null or blank,
    /// OpenFolderClick does nothing.
    /// </summary>
    private string? _lastPath;

    /// <summary>
    /// Takes the service from App.Services, so that container must be built before this window is
    /// created.
    /// </summary>
    public DiagnosticsWindow()
        : this(App.Services.GetRequiredService<DiagnosticService>()) {
    }

    public DiagnosticsWindow(DiagnosticService service) {
        InitializeComponent();
        _service = service;
    }

    private async void ExportClick(object? sender, RoutedEventArgs e) {
        // If any control this handler needs is missing from the markup, the click is ignored.
        if (ExportButton is null || IncludeLogsCheck is null || DescriptionTextBox is null || StatusText is null) return;

        ExportButton.IsEnabled = false;
        StatusText.Text = LocalizationService.Instance.Get("Diagnostics.Exporting");

        try {
            var export = await _service.ExportAsync(DescriptionTextBox.Text ?? string.Empty, IncludeLogsCheck.IsChecked == true);
            _lastPath = export.ZipPath;
            StatusText.Text = export.Summary;
            PathLabel!.IsVisible = true;
            PathText!.IsVisible = true;
            PathText!.Text = export.ZipPath;
            OpenFolderButton!.IsEnabled = true;
        } catch (Exception ex) {
            // A failure keeps the earlier path and folder button, so a previous archive can still
            // be opened.
            StatusText.Text = LocalizationService.Instance.Format("Diagnostics.Error", ex.Message);
        } finally {
            // Runs on success and failure alike, so the button is re-enabled even after an
            // exception.
            ExportButton.IsEnabled = true;
        }
    }

    private async void SendClick(object? sender, RoutedEventArgs e) {
        if (SendButton is null || IncludeLogsCheck is null || DescriptionTextBox is null || StatusText is null) return;

        SendButton.IsEnabled = false;
        StatusText.Text = LocalizationService.Instance.Get("Diagnostics.Sending");

        try {
            var result = await _service.SendAsync(DescriptionTextBox.Text ?? string.Empty, IncludeLogsCheck.IsChecked == true);
            // Sending also keeps a local archive, so its path is shown just as after an export.
            _lastPath = result.Export.ZipPath;

            PathLabel!.IsVisible = true;
            PathText!.IsVisible = true;
            PathText!.Text = result.Export.ZipPath;
            OpenFolderButton!.IsEnabled = true;

            // Shows the report id returned by the service instead of the export summary.
            StatusText.Text = LocalizationService.Instance.Format("Diagnostics.Sent", result.ReportId);
        } catch (Exception ex) {
            StatusText.Text = LocalizationService.Instance.Format("Diagnostics.SendError", ex.Message);
        } finally {
            SendButton.IsEnabled = true;
        }
    }

    private void OpenFolderClick(object? sender, RoutedEventArgs e) {
        if (string.IsNullOrWhiteSpace(_lastPath)) return;

        try {
            // Explorer opens the folder with the archive selected; on other systems, xdg-open gets
            // only the containing directory.
            if (OperatingSystem.IsWindows()) {
                Process.Start(new ProcessStartInfo {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{_lastPath}\"",
                    UseShellExecute = true
                });
            } else {
                Process.Start(new ProcessStartInfo {
                    FileName = "xdg-open",
                    ArgumentList = { Path.GetDirectoryName(_lastPath) ?? string.Empty },
                    UseShellExecute = true
                });
            }
        } catch {
            // Non-blocking: export already completed.
        }
    }

    private void CloseClick(object? sender, RoutedEventArgs e) {
        Close();
    }
}
