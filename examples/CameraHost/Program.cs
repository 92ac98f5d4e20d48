// Starts the camera plug-in in the host stand-in and prints what it registered.
using Microsoft.Extensions.DependencyInjection;
using Plugin.Vision.Camera;
using Plugin.Vision.Camera.Drivers;
using SDM.Equipment.Abstractions;
using SDM.Hosting;
using SDM.Plugin.SDK.Behavior;
using SDM.Plugin.SDK.Diagnostics;
using SDM.Plugin.SDK.Registration;
using SDM.Vision.Abstractions;

// Builds a host over the machine file named by the first argument, or machine.json when none is
// given, then loads and starts the camera module. It prints every camera's identity, connection,
// simulation flag, parameters and ROI, followed by the drivers, the settings views and the vision
// snapshot hash, and then stops the host.
var host = new PluginHost(args.Length > 0 ? args[0] : "machine.json");
host.Load(new CameraModule());
await host.StartAsync();

foreach (var camera in host.Services.GetRequiredService<IVisionSystem>().Cameras)
{
    var p = camera.GetParams();
    var source = camera is SimulatorCamera sim ? $" 图像源={sim.ImageSourceKind} 路径={sim.ImageSourcePath}" : "";
    // The property pattern prints False both for cameras that do not implement ISimulationAware
    // and for ones that report IsSimulated as false.
    Console.WriteLine($"相机 {camera.Id} 序列号={camera.SerialNo} 已连接={camera.IsConnected} " +
                      $"仿真={camera is ISimulationAware { IsSimulated: true }} 曝光={p.ExposureUs}us 增益={p.Gain} " +
                      $"帧率={p.FrameRate} ROI=({p.OffsetX},{p.OffsetY},{p.Width}x{p.Height}){source}");
}

foreach (var driver in host.Services.GetRequiredService<DriverRegistry>().Drivers)
    Console.WriteLine($"驱动 {driver.Id} 状态={driver.Status}");
foreach (var view in host.Services.GetServices<SettingViewRegistration>())
    Console.WriteLine($"设置页 {view.Definition.SettingId} 名称={view.Definition.SettingName} 分区={view.Definition.SectionId}");
Console.WriteLine($"Vision 配置快照哈希={host.Services.GetRequiredService<IConfigurationSnapshotProvider>().Capture().Reference.ContentHash}");

await host.StopAsync();
