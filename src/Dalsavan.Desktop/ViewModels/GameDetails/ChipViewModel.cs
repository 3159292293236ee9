namespace Dalsavan.Desktop.ViewModels.GameDetails;

/// <summary>One label of a chip list: a theme, game mode, perspective or multiplayer mode.</summary>
public sealed record ChipViewModel(string Label);
