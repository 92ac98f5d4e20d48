// Stand-in for the SDM vision abstractions: camera contract, the camera base class both cameras
// rest on, camera factories and the vision-system API.
using SDM.Core.Abstractions;
using SDM.Vision.Models;

namespace SDM.Vision.Abstractions;

public interface ICamera : IDisposable
{
    string Id { get; }

    string SerialNo { get; }

    bool IsConnected { get; }

    event Action<CapturedImage> ImageCaptured;

    Task<bool> ConnectAsync(CancellationToken ct = default);

    Task DisconnectAsync(CancellationToken ct = default);

    Task<CapturedImage?> CaptureAsync(CancellationToken ct = default);

    Task StartContinuousAsync(CancellationToken ct = default);

    Task StopContinuousAsync(CancellationToken ct = default);

    void SetExposure(double exposureUs);

    void SetGain(double gain);

    bool SetFrameRate(double frameRate);

    bool SetImageRoi(CameraRoi roi);

    bool SetTriggerMode(CameraTriggerSettings settings);

    CameraParams GetParams();
}

/// <summary>相机基类：连接状态、参数存储与连续采集的启停。</summary>
public abstract class CameraBase(ILogService logger) : ICamera
{
    protected long FrameNumberCore;
    private volatile bool _isContinuous;
    private CancellationTokenSource? _continuousCts;

    public event Action<CapturedImage>? ImageCaptured;

    public abstract string Id { get; }

    public abstract string SerialNo { get; }

    public bool IsConnected { get; private set; }

    protected ILogService Logger { get; } = logger;

    protected int WidthCore { get; set; }

    protected int HeightCore { get; set; }

    protected int OffsetXCore { get; set; }

    protected int OffsetYCore { get; set; }

    protected double ExposureUsCore { get; set; }

    protected double GainCore { get; set; }

    protected double FrameRateCore { get; set; }

    protected CameraTriggerSettings TriggerSettingsCore { get; set; } =
        new(TriggerMode.Software, CameraTriggerSource.Software, CameraTriggerActivation.RisingEdge);

    protected bool IsContinuousCore => _isContinuous;

    public abstract CameraParams GetParams();

    public async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        IsConnected = await ConnectCoreAsync(ct).ConfigureAwait(false);
        return IsConnected;
    }

    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        await StopContinuousAsync(ct).ConfigureAwait(false);
        await DisconnectCoreAsync(ct).ConfigureAwait(false);
        IsConnected = false;
    }

    public async Task<CapturedImage?> CaptureAsync(CancellationToken ct = default)
    {
        if (!IsConnected)
        {
            Logger.Warn($"[Camera] 相机未连接，无法采图: {Id}");
            return null;
        }

        return await CaptureCoreAsync(ct).ConfigureAwait(false);
    }

    public Task StartContinuousAsync(CancellationToken ct = default)
    {
        if (_isContinuous) return Task.CompletedTask;
        _continuousCts = new CancellationTokenSource();
        _isContinuous = true;
        return StartContinuousCoreAsync(_continuousCts.Token);
    }

    public async Task StopContinuousAsync(CancellationToken ct = default)
    {
        if (!_isContinuous) return;
        _isContinuous = false;
        var cts = _continuousCts;
        _continuousCts = null;
        cts?.Cancel();
        try
        {
            await StopContinuousCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            cts?.Dispose();
        }
    }

    public void SetExposure(double exposureUs) => ExposureUsCore = exposureUs;

    public void SetGain(double gain) => GainCore = gain;

    public virtual bool SetFrameRate(double frameRate)
    {
        FrameRateCore = frameRate;
        return true;
    }

    public virtual bool SetImageRoi(CameraRoi roi)
    {
        OffsetXCore = roi.OffsetX;
        OffsetYCore = roi.OffsetY;
        WidthCore = roi.Width;
        HeightCore = roi.Height;
        return true;
    }

    public virtual bool SetTriggerMode(CameraTriggerSettings settings)
    {
        TriggerSettingsCore = settings;
        return true;
    }

    public void Dispose()
    {
        if (IsConnected)
            DisconnectAsync().GetAwaiter().GetResult();
        GC.SuppressFinalize(this);
    }

    protected void RaiseImageCaptured(CapturedImage image) => ImageCaptured?.Invoke(image);

    protected abstract Task<bool> ConnectCoreAsync(CancellationToken ct);

    protected abstract Task DisconnectCoreAsync(CancellationToken ct = default);

    protected abstract Task<CapturedImage?> CaptureCoreAsync(CancellationToken ct);

    protected abstract Task StartContinuousCoreAsync(CancellationToken ct);

    protected abstract Task StopContinuousCoreAsync(CancellationToken ct);
}

/// <summary>工厂枚举到的相机条目。</summary>
public sealed class CameraEnumInfo
{
    public string SerialNumber { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string CameraType { get; set; } = string.Empty;

    public string IpAddress { get; set; } = string.Empty;

    public bool IsAvailable { get; set; }

    public bool IsConnected { get; set; }

    public string UnavailableReason { get; set; } = string.Empty;
}

/// <summary>某一厂商的相机工厂。</summary>
public interface ICameraFactory
{
    string CameraType { get; }

    IReadOnlyList<CameraEnumInfo> EnumerateCameras();

    ICamera CreateCamera(string id, string connectionString, string name);
}

/// <summary>视觉子系统 API（相机 + 算法）。</summary>
public interface IVisionSystem
{
    bool IsInitialized { get; }

    bool IsHealthy { get; }

    string? LastError { get; }

    IReadOnlyList<ICamera> Cameras { get; }

    ICamera GetCamera(string cameraId);

    bool TryGetCamera(string cameraId, out ICamera camera);

    IReadOnlyList<CameraInfo> SearchCameras();

    IReadOnlyList<VisionTemplateInfo> ListTemplates();

    VisionTemplateInfo? GetTemplate(Guid templateId);

    Task<bool> InitializeAsync(CancellationToken ct = default);

    Task ConnectAllAsync(CancellationToken ct = default);

    Task DisconnectAllAsync(CancellationToken ct = default);

    void Shutdown();
}

public interface ITemplateLibrary
{
    IReadOnlyList<VisionTemplateInfo> ListTemplates();

    VisionTemplateInfo? GetTemplate(Guid templateId);
}

public interface ICalibrationStore
{
    IReadOnlyList<VisionCalibrationInfo> ListCalibrations();

    VisionCalibrationInfo? GetCalibration(Guid calibrationId);
}
