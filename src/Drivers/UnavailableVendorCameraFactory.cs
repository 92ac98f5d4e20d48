/*
 * Registers one ICameraFactory singleton per vendor entry, so those camera types resolve but each
 * factory only ever yields unavailable results. Enumeration returns a single placeholder marked
 * unavailable, and camera creation returns an UnavailableSdkCamera. Both first build a reason by
 * checking the vendor's SDK files, searching upward from the application base directory, and log
 * it as a warning. The wording of the reason depends on whether every listed file was found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using SDM.Core.Abstractions;
using SDM.Vision.Abstractions;

namespace Plugin.Vision.Camera.Drivers;

/// <summary>
/// 真实厂商 SDK API 未迁移时，避免把工业机误报为可用模拟相机。
/// </summary>
public static class UnavailableVendorCameraFactory
{
    /// <summary>
    /// Each entry gives a camera type, a to-do note appended to every reason message, and the
    /// relative SDK paths that must all exist.
    /// </summary>
    private static readonly VendorStub[] Stubs =
    {
        new(
            "DaHeng",
            "参考 Old\\04Camera\\Plugin.CameraDaHeng，补齐 Galaxy 枚举、连接、采图与参数映射。",
            new VendorSdkFile(@"SDK\DaHeng\GxIAPINET.dll"),
            new VendorSdkFile(@"SDK\DaHeng\MVSDK.dll")),
        new(
            "MindVision",
            "参考 Old\\04Camera\\Plugin.CameraMindVision，补齐枚举、连接、采图与参数映射。",
            new VendorSdkFile(@"SDK\MindVision\MVSDK.dll")),
        new(
            "OPT",
            "参考 Old\\04Camera\\Plugin.CameraOPT，补齐 OPTExtLibrary 枚举、连接、采图与参数映射。",
            new VendorSdkFile(@"SDK\OPT\OPTExtLibrary.dll"))
    };

    public static void Register(IServiceCollection services)
    {
        foreach (var stub in Stubs)
        {
            // foreach declares a fresh variable per iteration, so each factory lambda captures its
            // own stub.
            services.AddSingleton<ICameraFactory>(ctx =>
                new Instance(ctx.GetRequiredService<ILogService>(), stub.CameraType, stub.IntegrationTodo, stub.SdkFiles));
        }
    }

    private sealed record VendorStub(
        string CameraType,
        string IntegrationTodo,
        params VendorSdkFile[] SdkFiles);

    private sealed class Instance(
        ILogService logger,
        string cameraType,
        string integrationTodo,
        IReadOnlyList<VendorSdkFile> sdkFiles) : ICameraFactory
    {
        private readonly ILogService _logger = logger;
        private readonly IReadOnlyList<VendorSdkFile> _sdkFiles = sdkFiles;
        private readonly string _integrationTodo = integrationTodo;

        public string CameraType { get; } = cameraType;

        /// <summary>
        /// The reason is rebuilt on every call, so files copied in later are picked up; name is not
        /// used.
        /// </summary>
        public ICamera CreateCamera(string id, string connectionString, string name)
        {
            var reason = BuildUnavailableReason();
            _logger.Warn($"[{CameraType}] {reason}");
            return new UnavailableSdkCamera(_logger, id, connectionString, CameraType, reason);
        }

        public IReadOnlyList<CameraEnumInfo> EnumerateCameras()
        {
            var reason = BuildUnavailableReason();
            _logger.Warn($"[{CameraType}] {reason}");
            return new[]
            {
                new CameraEnumInfo
                {
                    // The serial number is derived from the type, e.g. "OPT" gives
                    // "OPT-SDK-MISSING", even when all files are present.
                    SerialNumber = CameraType + "-SDK-MISSING",
                    Name = CameraType + " SDK unavailable",
                    CameraType = CameraType,
                    IsAvailable = false,
                    UnavailableReason = reason
                }
            };
        }

        /// <summary>
        /// There are two outcomes. If no file is missing, the message lists every installed path
        /// and says the API is not migrated. Otherwise it lists only the missing paths, e.g. a
        /// two-file vendor with one file found names just the other.
        /// </summary>
        private string BuildUnavailableReason()
        {
            var missingFiles = _sdkFiles
                .Where(file => !file.Exists())
                .ToArray();

            if (missingFiles.Length == 0)
            {
                var installedPaths = string.Join(", ", _sdkFiles.Select(file => file.DisplayPath));
                return $"{CameraType} SDK DLL 已落盘 ({installedPaths})，但真实枚举与采集 API 尚未迁移。TODO: {_integrationTodo}";
            }

            var missingPaths = string.Join(", ", missingFiles.Select(file => file.DisplayPath));
            return $"{CameraType} SDK DLL 不完整，缺失 {missingPaths}。请从 Old\\00Exe\\Plugins 复制到对应 BRAVANIA.Next\\SDK 子目录。TODO: {_integrationTodo}";
        }
    }
}

/// <summary>
/// Locates an SDK file by a path relative to the application base directory or any of its
/// ancestors.
/// </summary>
public sealed class VendorSdkFile
{
    private readonly string _relativePath;

    public VendorSdkFile(string relativePath)
    {
        _relativePath = relativePath;
    }

    /// <summary>
    /// Used only as display text; it is not the path checked on disk.
    /// </summary>
    public string DisplayPath => $"BRAVANIA.Next\\{_relativePath}";

    public bool Exists() =>
        ResolveExistingPath() is not null;

    private string? ResolveExistingPath()
    {
        // Walks from the base directory up to the filesystem root, testing the relative path under
        // each level; the first hit wins, and if none is found the result is null.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, _relativePath);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }
}
