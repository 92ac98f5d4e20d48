/*
 * Tests the DaHeng, MindVision and OPT camera factories and the search done by
 * DefaultCameraManager. Each vendor factory lists one entry, marked unavailable with a reason that
 * names its SDK files, and the camera it creates refuses to connect, capture or take settings. A
 * search with no factories gives the simulator entry, and a factory that throws while enumerating
 * is logged and skipped.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Vision.Camera.Services;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;
using Xunit;

namespace Plugin.Vision.Camera.Tests;

public class VendorAndSearchTests
{
    /// <summary>
    /// Every call loads a new host and returns its factories in resolution order.
    /// </summary>
    private static IReadOnlyList<ICameraFactory> VendorFactories(TempFolder temp) =>
        TestHosts.Load(temp.File("machine.json")).Services.GetServices<ICameraFactory>().ToList();

    [Theory]
    [InlineData("DaHeng", "GxIAPINET.dll", "MVSDK.dll")]
    [InlineData("MindVision", "MVSDK.dll")]
    [InlineData("OPT", "OPTExtLibrary.dll")]
    public async Task VendorPlaceholder_IsListedUnavailableAndNeverWorks(string cameraType, params string[] sdkFiles)
    {
        using var temp = new TempFolder();
        var factory = VendorFactories(temp).Single(f => f.CameraType == cameraType);

        var entry = Assert.Single(factory.EnumerateCameras());
        Assert.False(entry.IsAvailable);
        Assert.All(sdkFiles, file => Assert.Contains(file, entry.UnavailableReason));

        // The created camera is disposable and is released at the end of the test.
        using var camera = factory.CreateCamera(cameraType + "-1", "SN-1", cameraType);
        Assert.False(await camera.ConnectAsync());
        Assert.Null(await camera.CaptureAsync());
        Assert.False(camera.SetFrameRate(10));
        Assert.False(camera.SetImageRoi(new CameraRoi(0, 0, 10, 10)));
        Assert.False(camera.SetTriggerMode(new CameraTriggerSettings(TriggerMode.Software, CameraTriggerSource.Software, CameraTriggerActivation.RisingEdge)));
    }

    [Fact]
    public void Search_ListsVendorPlaceholdersUnavailable()
    {
        using var temp = new TempFolder();
        var found = TestHosts.Load(temp.File("machine.json")).Services.GetRequiredService<IVisionSystem>().SearchCameras();

        // Search results follow factory order, one entry per vendor.
        Assert.Equal(new[] { "DaHeng", "MindVision", "OPT" }, found.Select(c => c.Vendor));
        Assert.All(found, c => Assert.False(c.IsAvailable));
    }

    [Fact]
    public void Search_WithNoFactory_GivesTheSimulatorEntry_AndSkipsAFailingFactory()
    {
        using var temp = new TempFolder();
        var log = new RecordingLog();

        // A manager given only the log lists one available simulator entry, serial "SIM001".
        var simulator = Assert.Single(new DefaultCameraManager(log).SearchCameras());
        Assert.Equal(("SIM001", true), (simulator.SerialNo, simulator.IsAvailable));

        // First() is DaHeng because it is the first factory in resolution order.
        var daHeng = VendorFactories(temp).First();
        // The throwing factory comes first, so the search must catch its failure and still go on
        // to DaHeng.
        var found = new DefaultCameraManager(log, new ICameraFactory[] { new ThrowingFactory(), daHeng }).SearchCameras();
        Assert.Equal("DaHeng", Assert.Single(found).Vendor);
        Assert.Contains(log.Warnings, w => w.Contains("Factory 'Broken' 枚举失败"));
    }

    private sealed class ThrowingFactory : ICameraFactory
    {
        public string CameraType => "Broken";

        public IReadOnlyList<CameraEnumInfo> EnumerateCameras() => throw new InvalidOperationException("no bus");

        public ICamera CreateCamera(string id, string connectionString, string name) => throw new NotSupportedException();
    }
}
