/*
 * Tests CameraModule as a host loads and runs it, using the TestHosts helpers: Load builds a
 * PluginHost without starting it, StartAsync also starts it, and StartBareAsync builds a minimal
 * container by hand. Each test gets its own TempFolder, so the machine file and any images it
 * writes are separate from other tests. The profile test starts two hosts on one machine file in
 * turn, so what the first host saves is what the second reads at its start.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Vision.Camera.Drivers;
using Plugin.Vision.Camera.Services;
using SDM.Equipment.Abstractions;
using SDM.Plugin.SDK.Behavior;
using SDM.Plugin.SDK.Registration;
using SDM.Variable.Abstractions;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;
using Xunit;

namespace Plugin.Vision.Camera.Tests;

public class ModuleTests
{
    [Fact]
    public void Load_RegistersTheModulesServices()
    {
        // The machine file is never created before loading, so the module is loaded from a path
        // with no file on disk.
        using var temp = new TempFolder();
        // Load runs OnInitialized with no localization service registered.
        var services = TestHosts.Load(temp.File("machine.json")).Services;

        Assert.NotNull(services.GetService<IVisionSystem>());
        Assert.Equal(ConfigurationSnapshotDomain.Vision, services.GetRequiredService<IConfigurationSnapshotProvider>().Domain);
        // The concrete simulator singleton and the keyed ICamera "Simulator" are one instance, so
        // settings made through either are seen through the other.
        Assert.Same(services.GetRequiredService<SimulatorCamera>(), services.GetRequiredKeyedService<ICamera>("Simulator"));
        // Assert.Equal on sequences checks order, so the factories must resolve in exactly this
        // order.
        Assert.Equal(new[] { "DaHeng", "MindVision", "OPT" }, services.GetServices<ICameraFactory>().Select(f => f.CameraType));
        Assert.Contains(services.GetServices<SettingViewRegistration>(), view => view.Definition.SettingId == "Vision.CameraManager");
    }

    [Fact]
    public async Task StartAndStop_ConnectsTheSimulatorAndRegistersItsDriver()
    {
        using var temp = new TempFolder();
        var host = await TestHosts.StartAsync(temp.File("machine.json"));

        // With a fresh machine file the vision system holds only the simulator, whose id is
        // "Simulator-1".
        var camera = Assert.Single(host.Services.GetRequiredService<IVisionSystem>().Cameras);
        Assert.Equal("Simulator-1", camera.Id);
        Assert.True(camera.IsConnected);
        // The registered driver's id is the camera id with a "cam-" prefix.
        Assert.Equal("cam-Simulator-1", Assert.Single(host.Services.GetRequiredService<DriverRegistry>().Drivers).Id);
        Assert.Equal("Plugin.Vision.Camera", host.Services.GetRequiredService<VariableEditor>().Prefixes["Vision/"]);

        // The camera reference taken before stopping still reports state afterwards, and stopping
        // the host disconnects it.
        await host.StopAsync();
        Assert.False(camera.IsConnected);
    }

    [Fact]
    public async Task Start_WithoutRegistryOrWithATakenDriverId_LogsAndStillConnects()
    {
        using var temp = new TempFolder();
        var log = new RecordingLog();
        // With registry null, no IDriverRegistry is in the container; start must still connect and
        // only log a warning.
        var services = await TestHosts.StartBareAsync(temp.File("a.json"), log, registry: null);
        Assert.True(services.GetRequiredService<SimulatorCamera>().IsConnected);
        Assert.Contains(log.Warnings, w => w.Contains("未找到 IDriverRegistry"));

        var registry = new DriverRegistry();
        // This separate simulator gets the same camera id, so its driver takes the id the module
        // tries to register.
        var taken = new CameraDriver(new SimulatorCamera(log));
        registry.Register(taken);
        // A different machine file keeps the second bare start apart from the first, while the
        // shared log collects warnings from both.
        services = await TestHosts.StartBareAsync(temp.File("b.json"), log, registry);
        Assert.True(services.GetRequiredService<SimulatorCamera>().IsConnected);
        // The failed registration leaves the earlier driver as the only entry.
        Assert.Same(taken, Assert.Single(registry.Drivers));
        Assert.Contains(log.Warnings, w => w.Contains("CameraDriver 注册失败 cameraId=Simulator-1"));
    }

    [Fact]
    public async Task VisionSystem_UnknownIdAndHealth()
    {
        using var temp = new TempFolder();
        var host = await TestHosts.StartAsync(temp.File("machine.json"));
        var vision = host.Services.GetRequiredService<IVisionSystem>();

        Assert.Throws<KeyNotFoundException>(() => vision.GetCamera("missing"));
        Assert.False(vision.TryGetCamera("missing", out _));
        // Health follows the connection state: disconnecting the only camera turns IsHealthy
        // false.
        Assert.True(vision.IsHealthy);
        await vision.GetCamera("Simulator-1").DisconnectAsync();
        Assert.False(vision.IsHealthy);
    }

    [Fact]
    public async Task Profiles_SavedProfileIsAppliedAtTheNextStart()
    {
        using var temp = new TempFolder();
        var machineFile = temp.File("machine.json");
        var folder = Directory.CreateDirectory(temp.File("images")).FullName;
        // One 8x8 gray image gives the folder image source something to play.
        Images.WriteGray(Path.Combine(folder, "a.png"), 8, 8);

        var first = await TestHosts.StartAsync(machineFile);
        var simulator = first.Services.GetRequiredService<SimulatorCamera>();
        var profiles = first.Services.GetRequiredService<CameraProfileService>();
        simulator.SetExposure(5000);
        simulator.SetGain(2.5);
        simulator.SetImageRoi(new CameraRoi(10, 20, 320, 240));
        simulator.SetTriggerMode(new CameraTriggerSettings(TriggerMode.ExternalPA, CameraTriggerSource.Line0, CameraTriggerActivation.RisingEdge));
        Assert.True(simulator.ConfigureImageSource(SimulatorImageSourceKind.Folder, folder, SimulatorFolderCacheStrategy.PreloadAll, 3));
        // Saving writes the profile into the machine file under a "CameraProfiles" section.
        profiles.SaveProfile(simulator, "sim");

        Assert.Contains("CameraProfiles", File.ReadAllText(machineFile));
        // The running instance applies only what was in force at its start.
        Assert.False(profiles.ApplyProfile(simulator));
        // A camera id that is only whitespace is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => profiles.SaveProfile(new CameraProfile { CameraId = " " }));
        // The first host is stopped before a second host opens the same machine file.
        await first.StopAsync();

        var next = (await TestHosts.StartAsync(machineFile)).Services.GetRequiredService<SimulatorCamera>();
        var applied = next.GetParams();
        // The second start restores exposure 5000 µs, gain 2.5 and the ROI at offset (10, 20) with
        // size 320x240.
        Assert.Equal((5000d, 2.5, 10, 20, 320, 240), (applied.ExposureUs, applied.Gain, applied.OffsetX, applied.OffsetY, applied.Width, applied.Height));
        Assert.Equal((TriggerMode.ExternalPA, CameraTriggerSource.Line0), (applied.TriggerMode, applied.TriggerSource));
        Assert.Equal((SimulatorImageSourceKind.Folder, folder, SimulatorFolderCacheStrategy.PreloadAll, 3),
            (next.ImageSourceKind, next.ImageSourcePath, next.FolderCacheStrategy, next.FolderCacheWindowSize));
    }

    [Fact]
    public void ConfigurationSnapshot_FollowsTheMachineFileContent()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.File("a.json"), "{\"Line\":1}");
        File.WriteAllText(temp.File("b.json"), "{\"Line\":2}");
        // Each call builds a fresh host, so equal references from two calls can come only from
        // equal file content.
        ConfigurationSnapshotRef Capture(string name) =>
            TestHosts.Load(temp.File(name)).Services.GetRequiredService<IConfigurationSnapshotProvider>().Capture().Reference;

        var reference = Capture("a.json");
        Assert.Equal(ConfigurationSnapshotDomain.Vision, reference.Domain);
        Assert.Equal(reference, Capture("a.json"));
        Assert.NotEqual(reference, Capture("b.json"));
    }
}
