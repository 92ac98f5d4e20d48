/*
 * Registers the camera plugin's services in a separate ServiceCollection, copies them into the
 * Prism container, and registers the plugin's localization resources once the module is
 * initialized. CameraRuntimeParticipant drives startup around one shared DefaultCameraManager.
 * InitializeAsync adds the simulator camera. StartAsync then registers cameras found by every
 * ICameraFactory, wraps each managed camera in a CameraDriver, registers the "Vision/" variable
 * prefix, and connects all cameras before applying profiles. StopAsync disconnects through the
 * same manager. Order matters because drivers are built from whatever cameras the manager holds,
 * so discovery has to run before driver registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Vision.Camera.Drivers;
using Plugin.Vision.Camera.Services;
using Plugin.Vision.Camera.ViewModels;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Equipment.Abstractions;
using SDM.Equipment.Operation;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Behavior;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Localization;
using SDM.Variable.Abstractions;
using SDM.Vision.Abstractions;
using Views = Plugin.Vision.Camera.Views;

namespace Plugin.Vision.Camera;

[AutoRegister]
public class CameraModule : IModule
{
    public void OnInitialized(IContainerProvider containerProvider)
    {
        var loc = containerProvider.Resolve<ILocalizationService>();
        // If no localization service is resolved, the module skips resource registration instead
        // of failing.
        if (loc == null) return;
        loc.RegisterResourceProviders("Camera", typeof(CameraModule).Assembly);
    }

    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        // Registrations reach the Prism container only through the Populate call at the end of
        // this method, so anything added after that call is not bridged.
        var services = new ServiceCollection();

        // Domain services
        services.AddSingleton<CameraProfileService>();
        services.AddSingleton<DefaultCameraManager>();
        services.AddSingleton<VisionConfigurationSnapshotProvider>();
        services.AddSingletonAlias<IConfigurationSnapshotProvider, VisionConfigurationSnapshotProvider>();

        services.AddSingleton<VisionSystem>();
        services.AddSingletonAlias<IVisionSystem, VisionSystem>();

        // ViewModel + View — 通用相机管理
        services.AddTransient<CameraManagerViewModel>();

        // ConfigureManual has to run before Populate so that its registrations are copied into the
        // container too.
        ConfigureManual(services);

        // 桥接到 Prism 容器
        ((IContainerExtension)containerRegistry).Populate(services);
    }

    /// <summary>手动注册</summary>
    private void ConfigureManual(IServiceCollection services)
    {
        services.AddSingleton<SimulatorCamera>();
        // The simulator is also exposed as a keyed ICamera under "Simulator"; the runtime
        // participant takes the concrete SimulatorCamera and registers it with the manager in
        // InitializeAsync.
        services.AddKeyedSingletonAlias<ICamera, SimulatorCamera>("Simulator");

        // 运行时桥接（启动时注册并连接相机）
        services.AddSingleton<CameraRuntimeParticipant>();
        services.AddSingletonAlias<ISdmRuntimeParticipant, CameraRuntimeParticipant>();

        // 注册厂商相机工厂
        UnavailableVendorCameraFactory.Register(services);

        // The camera debug page appears in the Device section at order 10 and needs at least
        // Debugging mode. Each view creation resolves a fresh transient CameraManagerViewModel.
        services.RegisterSettingView(
            def: new SettingViewDef
            {
                SettingId = "Vision.CameraManager",
                SettingName = Loc.T("Camera.DebugViewName", "相机调试"),
                SectionId = "Device",
                Icon = "Camera",
                Order = 10,
                MinOperationMode = OperationMode.Debugging
            },
            factory: ctx => new Views.CameraManagerView(ctx.GetRequiredService<CameraManagerViewModel>()));
    }
}

/// <summary>
/// 相机运行时参与者：注册相机与相机驱动，并在启动时自动连接相机。
/// </summary>
internal sealed class CameraRuntimeParticipant : ISdmRuntimeParticipant
{
    /// <summary>
    /// The camera set shared by initialization, discovery, driver registration, connection and
    /// shutdown.
    /// </summary>
    private readonly DefaultCameraManager _manager;
    private readonly CameraProfileService _profileService;
    private readonly SimulatorCamera _simulatorCamera;
    private readonly IEnumerable<ICameraFactory> _factories;
    /// <summary>
    /// Only the first registry and the first editor in these sequences are ever used.
    /// </summary>
    private readonly IEnumerable<IDriverRegistry> _driverRegistries;
    private readonly IEnumerable<IVariableEditor> _variableEditors;
    private readonly ILogService _logger;

    public CameraRuntimeParticipant(
        DefaultCameraManager manager,
        CameraProfileService profileService,
        SimulatorCamera simulatorCamera,
        IEnumerable<ICameraFactory> factories,
        IEnumerable<IDriverRegistry> driverRegistries,
        IEnumerable<IVariableEditor> variableEditors,
        ILogService logger)
    {
        _manager = manager;
        _profileService = profileService;
        _simulatorCamera = simulatorCamera;
        _factories = factories;
        _driverRegistries = driverRegistries;
        _variableEditors = variableEditors;
        _logger = logger;
        // The descriptor declares the equipment and variable participants as dependencies, and its
        // Id is reused as the owner of the "Vision/" variable prefix.
        Descriptor = new RuntimeParticipantDescriptor(
            "Plugin.Vision.Camera", "相机服务",
            dependencies: new[] { "Plugin.Platform.Equipment", "Plugin.Platform.Variable" });
    }

    public RuntimeParticipantDescriptor Descriptor { get; }

    public Task InitializeAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The simulator is registered before StartAsync runs, so driver registration also wraps it
        // in a CameraDriver.
        _manager.RegisterCamera(_simulatorCamera);
        _logger.Info("相机服务配置初始化完成");
        return Task.CompletedTask;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        // Discovery runs first because RegisterCameraDrivers only wraps cameras the manager
        // already holds.
        RegisterDiscoveredCameras();
        RegisterCameraDrivers(_driverRegistries.FirstOrDefault());
        // If no variable editor is present, registering the prefix is skipped without a warning.
        _variableEditors.FirstOrDefault()?.RegisterPrefix("Vision/", Descriptor.Id);
        await AutoConnectCamerasAsync(ct).ConfigureAwait(false);
    }

    public Task OnApplicationReadyAsync(CancellationToken ct) => Task.CompletedTask;

    public Task StopAsync(CancellationToken ct) => _manager.DisconnectAllAsync(ct);

    /// <summary>自动连接所有相机并应用 Profile。</summary>
    private async Task AutoConnectCamerasAsync(CancellationToken ct)
    {
        try
        {
            await _manager.ConnectAllAsync(ct).ConfigureAwait(false);
            // Profiles are applied only after ConnectAllAsync completes; if connecting throws, no
            // profile is applied.
            _profileService.ApplyProfiles(_manager);
            _logger.Info("相机启动自动连接完成");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // This rethrows only when this token is cancelled. An OperationCanceledException from
            // another source falls through to the general catch and is logged as a warning.
            throw; // 让上级知道是取消，而非“成功”
        }
        catch (Exception ex)
        {
            // Other connection failures are only logged, so StartAsync still completes.
            _logger.Warn($"[Camera] 启动自动连接异常: {ex.Message}");
        }
    }

    /// <summary>由各 CameraFactory 枚举相机并注册</summary>
    private void RegisterDiscoveredCameras()
    {
        // Counts only newly created cameras; skipped, duplicate and failed entries are excluded.
        int total = 0;
        foreach (var factory in _factories)
        {
            IReadOnlyList<CameraEnumInfo> cameras;
            try
            {
                // A factory that throws is logged and skipped, and the remaining factories still
                // run.
                cameras = factory.EnumerateCameras();
            }
            catch (Exception ex)
            {
                _logger.Warn($"[Camera] Factory '{factory.CameraType}' 枚举失败: {ex.Message}");
                continue;
            }

            foreach (var info in cameras)
            {
                if (!info.IsAvailable)
                {
                    _logger.Warn($"[Camera] 跳过不可用相机 factory={factory.CameraType}, serial={info.SerialNumber}: {info.UnavailableReason}");
                    continue;
                }

                string id = BuildCameraId(factory, info);
                // An id that is already registered is skipped without a log entry, so the first
                // factory to produce an id wins, and the simulator keeps its place.
                if (_manager.GetCamera(id) is not null)
                    continue;

                try
                {
                    // A blank enumerated name falls back to the id.
                    var cam = factory.CreateCamera(id, info.SerialNumber,
                        string.IsNullOrWhiteSpace(info.Name) ? id : info.Name);
                    _manager.RegisterCamera(cam);
                    total++;
                }
                catch (Exception ex)
                {
                    _logger.Warn($"[Camera] 创建相机失败 factory={factory.CameraType}, serial={info.SerialNumber}: {ex.Message}");
                }
            }
        }

        _logger.Info($"相机工厂注册完成：{total} 个真实相机");
    }

    /// <summary>为每个已注册相机创建 CameraDriver 并注入 IDriverRegistry（Plugin.Platform.Equipment 已加载时生效）。</summary>
    private void RegisterCameraDrivers(IDriverRegistry? registry)
    {
        if (registry is null)
        {
            _logger.Warn("未找到 IDriverRegistry（Plugin.Platform.Equipment 未加载？），跳过 Camera 驱动注册");
            return;
        }
        int count = 0;
        foreach (var cam in _manager.GetCameras())
        {
            try
            {
                registry.Register(new CameraDriver(cam));
                count++;
            }
            catch (InvalidOperationException ex)
            {
                _logger.Warn($"[Driver] CameraDriver 注册失败 cameraId={cam.Id}: {ex.Message}");
            }
        }
        _logger.Info($"Camera 驱动注册完成：{count} 个相机");
    }

    private static string BuildCameraId(ICameraFactory factory, CameraEnumInfo info)
    {
        // For example, a blank info type with factory type "TypeA" and serial "123" gives
        // "TypeA-123". A blank serial uses the IP address as the suffix, and if both are blank the
        // id is just "TypeA".
        string type = string.IsNullOrWhiteSpace(info.CameraType) ? factory.CameraType : info.CameraType;
        string suffix = string.IsNullOrWhiteSpace(info.SerialNumber)
            ? info.IpAddress
            : info.SerialNumber;
        return string.IsNullOrWhiteSpace(suffix) ? type : type + "-" + suffix;
    }
}
