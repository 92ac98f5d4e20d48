// Stand-in for the SDM vision models: only the members the camera plug-in sets or reads.
namespace SDM.Vision.Models;

public enum CameraInterfaceType
{
    USB,
    GigE
}

public enum TriggerMode
{
    Software,
    ExternalPA
}

public enum CameraTriggerSource
{
    Software,
    Line0
}

public enum CameraTriggerActivation
{
    RisingEdge
}

public enum VisionImagePixelFormat
{
    Gray8,
    Bgr24
}

public sealed record CameraTriggerSettings(TriggerMode Mode, CameraTriggerSource Source, CameraTriggerActivation Activation);

public sealed record CameraRoi(int OffsetX, int OffsetY, int Width, int Height);

/// <summary>相机搜索结果。</summary>
public sealed class CameraInfo
{
    public string SerialNo { get; set; } = string.Empty;

    public string Model { get; set; } = string.Empty;

    public string Vendor { get; set; } = string.Empty;

    public string IpAddress { get; set; } = string.Empty;

    public CameraInterfaceType InterfaceType { get; set; }

    public bool IsAvailable { get; set; }
}

/// <summary>相机参数与能力。</summary>
public sealed class CameraParams
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int OffsetX { get; set; }
    public int OffsetY { get; set; }
    public int WidthMin { get; set; }
    public int HeightMin { get; set; }
    public int WidthMax { get; set; }
    public int HeightMax { get; set; }
    public int RoiIncrement { get; set; }
    public bool SupportsRoi { get; set; }
    public bool SupportsFeaturePersistence { get; set; }
    public bool SupportsLineOutput { get; set; }
    public double ExposureUs { get; set; }
    public double ExposureMinUs { get; set; }
    public double ExposureMaxUs { get; set; }
    public double ExposureIncrementUs { get; set; }
    public int ExposureDecimalPlaces { get; set; }
    public double Gain { get; set; }
    public double GainMin { get; set; }
    public double GainMax { get; set; }
    public double GainIncrement { get; set; }
    public int GainDecimalPlaces { get; set; }
    public double FrameRate { get; set; }
    public double FrameRateMin { get; set; }
    public double FrameRateMax { get; set; }
    public double FrameRateIncrement { get; set; }
    public int FrameRateDecimalPlaces { get; set; }
    public TriggerMode TriggerMode { get; set; }
    public CameraTriggerSource TriggerSource { get; set; }
    public CameraTriggerActivation TriggerActivation { get; set; }
}

/// <summary>一帧图像：按行紧密排列的像素数据。</summary>
public sealed class CapturedImage
{
    public byte[] Data { get; set; } = [];
    public int Width { get; set; }
    public int Height { get; set; }
    public int Channels { get; set; }
    public int BitsPerPixel { get; set; }
    public VisionImagePixelFormat PixelFormat { get; set; }
    public string CameraId { get; set; } = string.Empty;
    public long FrameNumber { get; set; }
    public DateTime Timestamp { get; set; }
    public string? SourcePath { get; set; }
    public Dictionary<string, object> Metadata { get; } = new();
}

public sealed class VisionTemplateInfo;

public sealed class VisionCalibrationInfo
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? CameraKey { get; set; }
    public string? CalibrationType { get; set; }
    public string? Description { get; set; }
    public DateTime ModifiedAt { get; set; }
}
