namespace Dalsavan.Desktop.ViewModels.Settings;

/// <summary>
/// Summary of a paired device (name / detail / whether it is this one / badge).
/// </summary>
public sealed record PairedDeviceViewModel(
    string Name,
    string Detail,
    bool IsCurrent,
    string Badge);
