/*
 * Lists the hand-added games from ILocalGameLibrary, sorted by title, and hosts a single editor
 * that is shared by add and edit. _editing decides whether a save adds a new entry or updates an
 * existing one. After every successful save or removal the list reloads from the library, and then
 * the libraryChanged callback is awaited so other pages see the change. A failed save or removal
 * sets ErrorMessage instead, and an open editor stays open.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dalsavan.Application.Providers;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.Presentation;
using Dalsavan.Desktop.ViewModels.Components;

namespace Dalsavan.Desktop.ViewModels.Settings;

/// <summary>
/// The games added by hand: the list from ILocalGameLibrary and one editor for adding or editing.
/// Every saved change is followed by a library refresh, so the library page shows it.
/// </summary>
public sealed partial class LocalGamesPageViewModel : ViewModelBase, IPageViewModel
{
    private static LocalizationService L => LocalizationService.Instance;
    private readonly ILocalGameLibrary _library;
    private readonly Action _back;
    /// <summary>
    /// Awaited after every successful change, after this page's own list has reloaded.
    /// </summary>
    private readonly Func<Task> _libraryChanged;
    /// <summary>
    /// The entry being edited; null means a save adds a new game. Only OpenEditor sets it.
    /// </summary>
    private LocalGameEntry? _editing;

    public LocalGamesPageViewModel(ILocalGameLibrary library, Action back, Func<Task> libraryChanged)
    {
        _library = library;
        _back = back;
        _libraryChanged = libraryChanged;
    }

    public ObservableCollection<LocalGameRowViewModel> Games { get; } = [];

    [ObservableProperty] private string _subtitle = string.Empty;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private bool _isEditorOpen;
    [ObservableProperty] private string _editorTitle = string.Empty;
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _executablePath = string.Empty;
    [ObservableProperty] private string _arguments = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Derived from ErrorMessage; NotifyPropertyChangedFor raises it whenever ErrorMessage changes.
    /// </summary>
    public bool HasError => ErrorMessage.Length > 0;

    public async Task LoadAsync()
    {
        var entries = await _library.GetEntriesAsync();
        // The list is rebuilt from scratch on each load, with new row objects, so it always
        // matches what the library returns.
        Games.Clear();
        // The sort uses the current culture and ignores case, so "alpha" comes before "Beta".
        foreach (var entry in entries.OrderBy(entry => entry.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            Games.Add(new LocalGameRowViewModel(entry, Edit, RemoveAsync));
        }

        IsEmpty = Games.Count == 0;
        Subtitle = DisplayFormat.CountLabel(Games.Count, L.Get("LocalGames.GameSingular"), L.Get("LocalGames.GamePlural"));
    }

    /// <summary>
    /// Called by the view's file picker; a blank title takes the executable's name.
    /// </summary>
    public void SetExecutablePath(string path)
    {
        ExecutablePath = path;
        // A title the user has already typed is kept; a blank title with the path C:\Games\Foo.exe
        // becomes "Foo".
        if (string.IsNullOrWhiteSpace(Title))
        {
            Title = Path.GetFileNameWithoutExtension(path);
        }
    }

    [RelayCommand]
    private void Back() => _back();

    [RelayCommand]
    private void Add() => OpenEditor(null);

    [RelayCommand]
    private void Cancel()
    {
        IsEditorOpen = false;
        ErrorMessage = string.Empty;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The trimmed values are what gets saved, so a title of only spaces counts as missing.
        var title = Title.Trim();
        var path = ExecutablePath.Trim();
        if (title.Length == 0)
        {
            ErrorMessage = L.Get("LocalGames.TitleRequired");
            return;
        }

        // File.Exists checks the file at save time and is false for a directory or an empty path.
        if (path.Length == 0 || !File.Exists(path))
        {
            ErrorMessage = L.Get("LocalGames.FileMissing");
            return;
        }

        // Blank arguments are passed as null rather than as an empty string.
        var arguments = string.IsNullOrWhiteSpace(Arguments) ? null : Arguments.Trim();
        var result = _editing is null
            ? await _library.AddAsync(path, title, arguments)
            : await _library.UpdateAsync(_editing.Id, title, path, arguments);
        if (!result.Success)
        {
            // Message and Error are joined with Trim, so either one may be empty; the editor stays
            // open to retry.
            ErrorMessage = (result.Message + " " + result.Error).Trim();
            return;
        }

        // The editor is closed and its error cleared only once the change has succeeded.
        Cancel();
        await LoadAsync();
        await _libraryChanged();
    }

    private void Edit(LocalGameRowViewModel row) => OpenEditor(row.Entry);

    private async Task RemoveAsync(LocalGameRowViewModel row)
    {
        var result = await _library.RemoveAsync(row.Entry.Id);
        if (!result.Success)
        {
            ErrorMessage = (result.Message + " " + result.Error).Trim();
            return;
        }

        // Closes the editor when it holds the removed entry, so a later save does not try to
        // update an id that no longer exists.
        if (_editing?.Id == row.Entry.Id) Cancel();
        await LoadAsync();
        await _libraryChanged();
    }

    private void OpenEditor(LocalGameEntry? entry)
    {
        // Remembered so SaveAsync knows whether to add a new entry or update this one.
        _editing = entry;
        EditorTitle = L.Get(entry is null ? "LocalGames.NewTitle" : "LocalGames.EditTitle");
        Title = entry?.Title ?? string.Empty;
        ExecutablePath = entry?.ExecutablePath ?? string.Empty;
        Arguments = entry?.Arguments ?? string.Empty;
        ErrorMessage = string.Empty;
        IsEditorOpen = true;
    }
}
