/*
 * Exposes the camera manager and an optional template library through the vision-system interface.
 * Camera state and lifecycle calls are all delegated to the manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.Vision.Camera.Services;

/// <summary>视觉子系统实现（相机 + 算法）</summary>
[Singleton<IVisionSystem>]
public sealed class VisionSystem : IVisionSystem, IDisposable
{
    private readonly DefaultCameraManager _cameras;
    private readonly ITemplateLibrary _templates;

    public VisionSystem(DefaultCameraManager cameras, ITemplateLibrary templates = null)
    {
        _cameras = cameras ?? throw new ArgumentNullException(nameof(cameras));
        _templates = templates;
    }

    /// <summary>
    /// Initialized simply means at least one camera is registered. Healthy holds when none are
    /// registered or every registered one is connected.
    /// </summary>
    public bool IsInitialized => _cameras.GetCameras().Count > 0;
    public bool IsHealthy => _cameras.GetCameras().Count == 0 || _cameras.GetCameras().All(camera => camera.IsConnected);
    public string LastError => null;
    public IReadOnlyList<ICamera> Cameras => _cameras.GetCameras();

    public ICamera GetCamera(string cameraId)
    {
        // Lookup goes through the manager, so a null Id throws there before this
        // KeyNotFoundException is reached.
        if (!TryGetCamera(cameraId, out var camera))
            throw new KeyNotFoundException($"相机 '{cameraId}' 不存在。");
        return camera;
    }

    public bool TryGetCamera(string cameraId, out ICamera camera)
    {
        camera = _cameras.GetCamera(cameraId);
        return camera != null;
    }

    public IReadOnlyList<CameraInfo> SearchCameras() => _cameras.SearchCameras();
    /// <summary>
    /// Without a template library, listing yields an empty array and lookup returns null.
    /// </summary>
    public IReadOnlyList<VisionTemplateInfo> ListTemplates() => _templates?.ListTemplates() ?? Array.Empty<VisionTemplateInfo>();
    public VisionTemplateInfo GetTemplate(Guid templateId) => _templates?.GetTemplate(templateId);

    /// <summary>
    /// Does no setup; it only reports whether cameras are already registered.
    /// </summary>
    public Task<bool> InitializeAsync(CancellationToken ct = default) =>
        Task.FromResult(IsInitialized);

    public Task ConnectAllAsync(CancellationToken ct = default) =>
        _cameras.ConnectAllAsync(ct);

    public Task DisconnectAllAsync(CancellationToken ct = default) =>
        _cameras.DisconnectAllAsync(ct);

    public void Shutdown()
    {
        // Blocks the caller until the disconnect pass finishes, with no way to cancel.
        _cameras.DisconnectAllAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        // 生命周期归容器管理，这里保持幂等空实现即可
    }
}
