/*
 * Turns a backend game note into display-ready labels and decides, from content length and the
 * IsExpanded flag, whether to show a collapsed preview with a read-more control or the full text.
 */
using Dalsavan.Application.Backend;
using Dalsavan.Desktop.Localization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dalsavan.Desktop.ViewModels.GameDetails;

public sealed partial class GameNoteViewModel : ObservableObject
{
    [ObservableProperty]
    private bool _isExpanded;

    public GameNoteViewModel(BackendGameNote note)
    {
        Id = note.Id;
        Title = note.Title;
        Content = note.Content;
        // Imagem notes, in any letter casing, are labelled Link, which also makes IsLink true.
        KindLabel = string.Equals(note.Kind, "Imagem", StringComparison.OrdinalIgnoreCase) ? "Link" : note.Kind;
        DateLabel = note.CreatedAt.ToLocalTime().ToString("g", LocalizationService.Instance.Culture);
    }

    public string Id { get; }

    public string Title { get; }

    public string Content { get; }

    public string KindLabel { get; }

    public string DateLabel { get; }

    public bool IsLink => string.Equals(KindLabel, "Link", StringComparison.OrdinalIgnoreCase);

    public bool IsLongContent => Content.Length > 420;

    public bool ShowCollapsedContent => IsLongContent && !IsExpanded;

    public bool ShowFullContent => !IsLongContent || IsExpanded;

    public bool ShowReadMore => IsLongContent && !IsExpanded;

    /// <summary>
    /// The Show flags are computed, so they are re-announced here or bound views would keep stale
    /// visibility.
    /// </summary>
    partial void OnIsExpandedChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowCollapsedContent));
        OnPropertyChanged(nameof(ShowFullContent));
        OnPropertyChanged(nameof(ShowReadMore));
    }
}
