using System;
using SDM.Vision.Models;
using Plugin.Vision.Camera.Drivers;

namespace Plugin.Vision.Camera.Services;

/// <summary>持久保存和恢复的相机参数快照。</summary>
public sealed class CameraProfile
{
    /// <summary>相机 ID。</summary>
    public string CameraId { get; set; } = string.Empty;

    /// <summary>相机序列号。</summary>
    public string SerialNo { get; set; } = string.Empty;

    /// <summary>方案名称。</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>曝光时间（微秒）。</summary>
    public double ExposureUs { get; set; }

    /// <summary>增益。</summary>
    public double Gain { get; set; }

    /// <summary>图像帧率（Hz）。</summary>
    public double FrameRate { get; set; }

    /// <summary>ROI X 偏移。</summary>
    public int RoiOffsetX { get; set; }

    /// <summary>ROI Y 偏移。</summary>
    public int RoiOffsetY { get; set; }

    /// <summary>ROI 宽度。</summary>
    public int RoiWidth { get; set; }

    /// <summary>ROI 高度。</summary>
    public int RoiHeight { get; set; }

    /// <summary>触发模式。</summary>
    public TriggerMode TriggerMode { get; set; }

    /// <summary>触发输入源。</summary>
    public CameraTriggerSource TriggerSource { get; set; } = CameraTriggerSource.Software;

    /// <summary>触发边沿。</summary>
    public CameraTriggerActivation TriggerActivation { get; set; } = CameraTriggerActivation.RisingEdge;

    /// <summary>默认标定 ID；为空表示不绑定标定。</summary>
    public Guid? DefaultCalibrationId { get; set; }

    /// <summary>仿真图像来源。</summary>
    public SimulatorImageSourceKind? SimulatorImageSourceKind { get; set; }

    /// <summary>文件夹或单文件路径。</summary>
    public string SimulatorImageSourcePath { get; set; } = string.Empty;

    /// <summary>文件夹缓存策略。</summary>
    public SimulatorFolderCacheStrategy? SimulatorFolderCacheStrategy { get; set; }

    /// <summary>缓存窗口大小。</summary>
    public int SimulatorFolderCacheWindowSize { get; set; }

    /// <summary>最近修改时间。</summary>
    public DateTime ModifiedAt { get; set; } = DateTime.Now;
}
