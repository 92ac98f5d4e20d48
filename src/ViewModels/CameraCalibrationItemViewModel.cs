/*
 * Copies a calibration record into read-only display fields, replacing missing values with
 * placeholders at construction.
 */
using System;
using System.Globalization;

namespace Plugin.Vision.Camera.ViewModels;

/// <summary>可选择的相机标定信息快照。</summary>
public sealed class CameraCalibrationItemViewModel
{
    /// <summary>初始化相机标定信息快照。</summary>
    public CameraCalibrationItemViewModel(SDM.Vision.Models.VisionCalibrationInfo info)
    {
        Id = info.Id;
        // An unnamed calibration shows its Id as 32 hex digits without hyphens.
        Name = string.IsNullOrWhiteSpace(info.Name) ? info.Id.ToString("N") : info.Name;
        CameraKey = info.CameraKey ?? string.Empty;
        // A blank type shows as "-". A null key or description becomes empty, and an empty key
        // makes DisplayName fall back to the name alone.
        CalibrationType = string.IsNullOrWhiteSpace(info.CalibrationType) ? "-" : info.CalibrationType;
        Description = info.Description ?? string.Empty;
        // A default timestamp is shown as "-" instead of a date.
        ModifiedAt = info.ModifiedAt;
    }

    /// <summary>标定 ID。</summary>
    public Guid Id { get; }

    /// <summary>标定名称。</summary>
    public string Name { get; }

    /// <summary>归属相机主键。</summary>
    public string CameraKey { get; }

    /// <summary>标定类型。</summary>
    public string CalibrationType { get; }

    /// <summary>标定说明。</summary>
    public string Description { get; }

    /// <summary>修改时间。</summary>
    public DateTime ModifiedAt { get; }

    /// <summary>显示名称：相机键 + 标定名称。</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(CameraKey) ? Name : $"{CameraKey} / {Name}";

    /// <summary>修改时间显示文本。</summary>
    public string ModifiedAtText => ModifiedAt == default
        ? "-"
        : ModifiedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);
}
