namespace Dalsavan.Desktop.ViewModels.Settings;

/// <summary>
/// 「已配对设备」摘要（名称 / 详情 / 是否当前 / 角标）。
/// </summary>
public sealed record PairedDeviceViewModel(
    string Name,
    string Detail,
    bool IsCurrent,
    string Badge);
