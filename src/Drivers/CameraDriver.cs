/*
 * Wraps a camera as a driver whose Id comes from the camera's Id or serial number and whose
 * availability follows the camera's connection.
 */
using System;
using SDM.Equipment.Models;
using SDM.Equipment.States;
using SDM.Vision.Abstractions;

namespace Plugin.Vision.Camera.Drivers;

/// <summary>
/// 相机驱动 ——<see cref="ICamera"/> 的 <see cref="DriverBase"/> 适配器。
/// 把底层相机实现（真机或仿真）封装为驱动。
/// </summary>
public sealed class CameraDriver : DriverBase
{
    private readonly ICamera _camera;

    /// <summary>根据底层相机构造一个驱动适配器。</summary>
    /// <param name="camera">相机实例。可以是真机或仿真实现。</param>
    public CameraDriver(ICamera camera) : base("Camera", BuildId(camera))
    {
        _camera = camera ?? throw new ArgumentNullException(nameof(camera));
        // The starting status mirrors the connection at construction. This class sets it nowhere
        // else, while IsAvailable reads the camera live.
        SetStatus(camera.IsConnected ? DriverStatus.Connected : DriverStatus.Stopped);
    }

    /// <summary>底层相机实例。</summary>
    public ICamera Camera => _camera;

    /// <summary>相机序列号。</summary>
    public string SerialNo => _camera.SerialNo;

    /// <inheritdoc />
    public override bool IsAvailable => _camera.IsConnected;

    /// <summary>由相机 ID（为空时用序列号）生成驱动唯一标识。</summary>
    public static string BuildId(ICamera camera)
    {
        if (camera == null) throw new ArgumentNullException(nameof(camera));
        // An empty Id falls back to the serial number: Id "" and serial "A7" give "cam-A7". This
        // runs as a base-constructor argument, so a null camera is rejected here first.
        var key = string.IsNullOrEmpty(camera.Id) ? camera.SerialNo : camera.Id;
        return "cam-" + key;
    }
}
