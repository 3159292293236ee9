namespace Dalsavan.Desktop.Services;

/// <summary>Asks the user for a folder; null when cancelled.</summary>
public interface IFolderPicker
{
    Task<string?> PickAsync(string title, string initialPath, CancellationToken cancellationToken = default);
}
