using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dalsavan.Desktop.Localization;

/// <summary>
/// The program's user-facing strings (pt-BR). Views bind to the indexer through
/// <see cref="TrExtension"/>, so the instance is the live binding source for translated text.
/// </summary>
public sealed class LocalizationService : ObservableObject
{
    public static LocalizationService Instance { get; } = new();

    public CultureInfo Culture { get; } = CultureInfo.GetCultureInfo("pt-BR");

    public string this[string key] => Get(key);

    /// <summary>Unknown keys come back as the key itself, so a missing string shows where it is.</summary>
    public string Get(string key) => StringTable.PtBr.TryGetValue(key, out var value) ? value : key;

    public string Format(string key, params object[] args) => string.Format(Culture, Get(key), args);
}
