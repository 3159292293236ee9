/*
 * Wraps one hand-added game entry for a list row, exposing its fields and two commands. The
 * commands pass this row back to the callbacks of the owning page, which does the actual editing
 * and removal.
 */
using CommunityToolkit.Mvvm.Input;
using Dalsavan.Application.Providers;

namespace Dalsavan.Desktop.ViewModels.Settings;

/// <summary>
/// One game added by hand, as listed on the local games page.
/// </summary>
public sealed class LocalGameRowViewModel
{
    public LocalGameRowViewModel(LocalGameEntry entry, Action<LocalGameRowViewModel> edit, Func<LocalGameRowViewModel, Task> remove)
    {
        Entry = entry;
        EditCommand = new RelayCommand(() => edit(this));
        RemoveCommand = new AsyncRelayCommand(() => remove(this));
    }

    public LocalGameEntry Entry { get; }
    public string Title => Entry.Title;
    public string ExecutablePath => Entry.ExecutablePath;
    public string Arguments => Entry.Arguments;
    public IRelayCommand EditCommand { get; }
    public IAsyncRelayCommand RemoveCommand { get; }
}
