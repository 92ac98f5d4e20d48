/*
 * Gathers camera listings from each injected factory and keeps the registry of cameras registered
 * by Id. A failing factory is logged and skipped rather than stopping the search. When nothing is
 * found, the search falls back to a fixed simulator entry. Listing, lookup, removal, connect and
 * disconnect all work on the same concurrent dictionary that RegisterCamera fills.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.Vision.Camera.Services;

/// <summary>默认相机管理器实现</summary>
[Singleton]
public class DefaultCameraManager
{
    private readonly ILogService _logger;
    private readonly IEnumerable<ICameraFactory> _factories;

    /// <summary>
    /// With no factories, SearchCameras always returns just the simulator entry.
    /// </summary>
    public DefaultCameraManager(ILogService logger)
        : this(logger, Array.Empty<ICameraFactory>())
    {
    }

    /// <summary>初始化相机管理器。依赖注入通过构造参数收集当前进程可用的相机驱动工厂。</summary>
    public DefaultCameraManager(ILogService logger, IEnumerable<ICameraFactory> factories)
    {
        _logger = logger;
        _factories = factories ?? Array.Empty<ICameraFactory>();
    }

    /// <summary>
    /// Keyed by camera.Id with the default case-sensitive string comparison. It holds only cameras
    /// passed to RegisterCamera.
    /// </summary>
    private readonly ConcurrentDictionary<string, ICamera> _cameras = new();

    /// <summary>枚举所有可用相机（未发现相机时返回仿真相机条目）</summary>
    public IReadOnlyList<CameraInfo> SearchCameras()
    {
        _logger.Info("搜索相机...");
        var list = new List<CameraInfo>();
        foreach (var factory in _factories)
        {
            try
            {
                foreach (var info in factory.EnumerateCameras())
                {
                    // Vendor is the factory's camera type. An entry with an IP address is marked
                    // GigE, and one without is marked USB. It counts as available only if the
                    // factory reports it available and not already connected.
                    list.Add(new CameraInfo
                    {
                        SerialNo = info.SerialNumber,
                        Model = string.IsNullOrEmpty(info.Name) ? info.SerialNumber : info.Name,
                        Vendor = factory.CameraType,
                        IpAddress = info.IpAddress,
                        InterfaceType = string.IsNullOrEmpty(info.IpAddress) ? CameraInterfaceType.USB : CameraInterfaceType.GigE,
                        IsAvailable = info.IsAvailable && !info.IsConnected
                    });
                    if (!info.IsAvailable && !string.IsNullOrWhiteSpace(info.UnavailableReason))
                    {
                        _logger.Warn($"[CameraManager] {factory.CameraType} 不可用: {info.UnavailableReason}");
                    }
                }
            }
            catch (Exception ex)
            {
                // One factory's failure is logged, and the remaining factories are still
                // enumerated.
                _logger.Warn($"[CameraManager] Factory '{factory.CameraType}' 枚举失败: {ex.Message}");
            }
        }

        // 没找到任何设备时返回单条仿真条目便于手动试用。
        if (list.Count == 0)
        {
            _logger.Info("未发现真实相机，返回仿真相机条目");
            list.Add(SimulatorEntry);
        }

        return list;
    }

    /// <summary>仿真相机条目（枚举兜底时使用）。</summary>
    private static readonly CameraInfo SimulatorEntry = new()
    {
        SerialNo = "SIM001",
        Model = "Simulator",
        Vendor = "SDM",
        InterfaceType = CameraInterfaceType.USB,
        IsAvailable = true
    };

    /// <summary>获取所有已连接的相机</summary>
    public IReadOnlyList<ICamera> GetCameras() => _cameras.Values.ToList();

    /// <summary>获取指定相机</summary>
    public ICamera GetCamera(string cameraId)
    {
        // An unknown Id returns null, and a null Id throws from the dictionary.
        _cameras.TryGetValue(cameraId, out var cam);
        return cam;
    }

    /// <summary>注册相机到管理器</summary>
    public void RegisterCamera(ICamera camera)
    {
        // A second camera with an Id already in use is ignored silently, and the first stays
        // registered.
        if (_cameras.TryAdd(camera.Id, camera))
        {
            _logger.Info($"注册相机: {camera.Id} ({camera.SerialNo})");
        }
    }

    /// <summary>移除并释放相机</summary>
    public void RemoveCamera(string cameraId)
    {
        if (_cameras.TryRemove(cameraId, out var cam))
        {
            _logger.Info($"移除相机: {cameraId}");
            // The removed camera is disposed, so callers must not keep using it.
            cam.Dispose();
        }
    }

    /// <summary>连接所有相机</summary>
    public async Task ConnectAllAsync(CancellationToken ct = default)
    {
        // Cameras connect one after another. Only cancellation of ct stops the loop; any other
        // failure is logged and the next camera is tried.
        foreach (var cam in _cameras.Values)
        {
            if (!cam.IsConnected)
            {
                try
                {
                    await cam.ConnectAsync(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.Warn($"[CameraManager] 相机连接失败 {cam.Id}: {ex.Message}");
                }
            }
        }
    }

    /// <summary>断开所有相机</summary>
    public async Task DisconnectAllAsync(CancellationToken ct = default)
    {
        // Unlike connecting, a failing disconnect is not caught, so it ends the loop for the
        // remaining cameras.
        foreach (var cam in _cameras.Values)
        {
            if (cam.IsConnected)
                await cam.DisconnectAsync(ct);
        }
    }
}
