/*
 * Stands in for a vendor camera that cannot work. Every connect, capture, setter and
 * continuous-start call logs a warning with the camera type and the reason string, then reports
 * failure as false or null, or does nothing. The reason is computed once by
 * UnavailableVendorCameraFactory and passed in, so it reflects whether the SDK files were present
 * when the camera was created. Disconnect and stop-continuous are silent no-ops.
 */
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.Vision.Camera.Drivers;

/// <summary>
/// SDK 文件已落盘但真实厂商 API 尚未迁移时，保留关键字构建，避免误报为可用模拟相机。
/// </summary>
public sealed class UnavailableSdkCamera : CameraBase
{
    private readonly string _cameraType;
    private readonly string _unavailableReason;

    public UnavailableSdkCamera(
        ILogService logger,
        string id,
        string serialNo,
        string cameraType,
        string unavailableReason)
        : base(logger)
    {
        Id = id;
        // The factory passes its connection string here, so that string serves as the serial
        // number.
        SerialNo = serialNo;
        _cameraType = cameraType;
        _unavailableReason = unavailableReason;
    }

    public override string Id { get; }

    public override string SerialNo { get; }

    /// <summary>
    /// Reports zero sizes and no ROI, persistence or line-output support; the trigger fields are
    /// fixed values, not read from any device.
    /// </summary>
    public override CameraParams GetParams() => new()
    {
        Width = 0,
        Height = 0,
        WidthMax = 0,
        HeightMax = 0,
        SupportsRoi = false,
        SupportsFeaturePersistence = false,
        SupportsLineOutput = false,
        TriggerMode = TriggerMode.ExternalPA,
        TriggerSource = CameraTriggerSource.Line0,
        TriggerActivation = CameraTriggerActivation.RisingEdge
    };

    /// <summary>
    /// Signals failure through the result instead of throwing, and the token is ignored.
    /// </summary>
    protected override Task<bool> ConnectCoreAsync(CancellationToken ct)
    {
        Logger.Warn($"[{_cameraType}] 相机不可连接: {_unavailableReason}");
        return Task.FromResult(false);
    }

    protected override Task DisconnectCoreAsync(CancellationToken ct = default) =>
        Task.CompletedTask;

    public override bool SetFrameRate(double frameRate)
    {
        Logger.Warn($"[{_cameraType}] 无法设置帧率: {_unavailableReason}");
        return false;
    }

    public override bool SetImageRoi(CameraRoi roi)
    {
        Logger.Warn($"[{_cameraType}] 无法设置 ROI: {_unavailableReason}");
        return false;
    }

    public override bool SetTriggerMode(CameraTriggerSettings settings)
    {
        Logger.Warn($"[{_cameraType}] 无法设置触发: {_unavailableReason}");
        return false;
    }

    protected override Task<CapturedImage?> CaptureCoreAsync(CancellationToken ct)
    {
        Logger.Warn($"[{_cameraType}] 无法采图: {_unavailableReason}");
        return Task.FromResult<CapturedImage?>(null);
    }

    /// <summary>
    /// Completes normally after the warning, so callers see no error from this step, even though
    /// capture only ever yields null.
    /// </summary>
    protected override Task StartContinuousCoreAsync(CancellationToken ct)
    {
        Logger.Warn($"[{_cameraType}] 无法连续采集: {_unavailableReason}");
        return Task.CompletedTask;
    }

    protected override Task StopContinuousCoreAsync(CancellationToken ct) =>
        Task.CompletedTask;
}
