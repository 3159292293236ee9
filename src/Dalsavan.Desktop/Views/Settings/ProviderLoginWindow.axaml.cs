/*
 * Shows a provider sign-in dialog where the user enters a code, filled from a ProviderLoginPrompt
 * with localized fallbacks for placeholder and hint. Connect is enabled only while the box holds
 * non-whitespace text, and it closes the window with the trimmed code as its result. Cancel closes
 * it with null. When the prompt has an authorization URL, a button opens it through the shell.
 */
using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.Services;

namespace Dalsavan.Desktop.Views.Settings;

public partial class ProviderLoginWindow : Window
{
    private static LocalizationService L => LocalizationService.Instance;
    private readonly Uri? _authorizationUrl;

    public ProviderLoginWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so InitializeComponent creates the named controls
    /// before they are filled.
    /// </summary>
    public ProviderLoginWindow(ProviderLoginPrompt prompt) : this()
    {
        _authorizationUrl = prompt.AuthorizationUrl;
        Title = L.Format("Settings.LoginPrompt.Title", prompt.ProviderName);
        TitleText.Text = Title;
        ProviderText.Text = prompt.ProviderName;
        InstructionsText.Text = prompt.Instructions;
        // A null or whitespace placeholder or hint falls back to the localized default text.
        CodeTextBox.PlaceholderText = string.IsNullOrWhiteSpace(prompt.Placeholder) ? L.Get("Settings.LoginPrompt.Placeholder") : prompt.Placeholder;
        HintText.Text = string.IsNullOrWhiteSpace(prompt.Hint) ? L.Get("Settings.LoginPrompt.Hint") : prompt.Hint;
        LinkExampleBorder.IsVisible = !string.IsNullOrWhiteSpace(prompt.LinkExample);
        LinkExampleText.Text = prompt.LinkExample ?? string.Empty;
        OpenBrowserButton.IsVisible = _authorizationUrl is not null;
    }

    private void CodeTextChanged(object? sender, TextChangedEventArgs e)
    {
        ConnectButton.IsEnabled = !string.IsNullOrWhiteSpace(CodeTextBox.Text);
    }

    private void ConnectClick(object? sender, RoutedEventArgs e)
    {
        var text = CodeTextBox.Text?.Trim();
        // Checks again after trimming, so a whitespace-only entry never closes the dialog.
        if (string.IsNullOrWhiteSpace(text)) return;
        Close(text);
    }

    private void CancelClick(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private void OpenBrowserClick(object? sender, RoutedEventArgs e)
    {
        if (_authorizationUrl is null) return;
        try
        {
            // UseShellExecute lets the operating system open the URL with its default handler.
            Process.Start(new ProcessStartInfo
            {
                FileName = _authorizationUrl.ToString(),
                UseShellExecute = true,
            });
        }
        catch
        {
        }
    }
}
