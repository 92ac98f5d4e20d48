/*
 * Checks camera plug-in types built over a RecordingLog with a SimulatorCamera or an
 * UnavailableSdkCamera. It covers the driver wrapper's id, status and availability, how a numeric
 * parameter item turns typed text into a value and when it hands that value to its write callback,
 * and the display text of camera and calibration list items.
 */
using System.Globalization;
using Plugin.Vision.Camera.Drivers;
using Plugin.Vision.Camera.ViewModels;
using SDM.Equipment.States;
using SDM.Vision.Models;
using Xunit;

namespace Plugin.Vision.Camera.Tests;

public class DriverAndItemTests
{
    [Fact]
    public async Task CameraDriver_IdStatusAndAvailability()
    {
        var log = new RecordingLog();
        var camera = new SimulatorCamera(log);
        var stopped = new CameraDriver(camera);
        Assert.Equal(("cam-Simulator-1", DriverStatus.Stopped, false), (stopped.Id, stopped.Status, stopped.IsAvailable));

        // The driver made while the camera was stopped reports available once the camera connects,
        // and a driver made afterwards starts as Connected.
        await camera.ConnectAsync();
        Assert.True(stopped.IsAvailable);
        Assert.Equal(DriverStatus.Connected, new CameraDriver(camera).Status);

        // With an empty first string argument the id is built from the serial, giving cam-SN-7.
        Assert.Equal("cam-SN-7", CameraDriver.BuildId(new UnavailableSdkCamera(log, "", "SN-7", "X", "none")));
    }

    [Fact]
    public void ParameterItem_NormalizesInputAndWritesOnlyRealChanges()
    {
        var written = new List<double>();
        var item = new CameraParameterItemViewModel("Gain", "", 1, 0, 10, 0.5, 2, written.Add);

        // 1.26 lies 0.24 from the 1.5 step and 0.26 from 1.0, so it snaps to 1.5 and is shown with
        // two decimals. Both strings use the current culture, so the decimal separator matches.
        item.DisplayValue = 1.26.ToString(CultureInfo.CurrentCulture);
        Assert.Equal(1.5, item.Value);
        Assert.Equal(1.5.ToString("F2", CultureInfo.CurrentCulture), item.DisplayValue);
        item.DisplayValue = "99";
        Assert.Equal(10, item.Value);
        // Unparsable text keeps 10 and writes nothing, so the callback has seen only 1.5 and 10.
        item.DisplayValue = "abc";
        Assert.Equal(10, item.Value);
        Assert.Equal(new[] { 1.5, 10 }, written);

        // With no range there is no snapping, so only the Step/1000 tolerance holds a small change back.
        var unbounded = new CameraParameterItemViewModel("Exposure", "us", 1, 0, 0, 1, 4, written.Add);
        // With step 1 the tolerance is 0.001: the 0.0004 change here is held back, while the 0.002
        // change below is written.
        unbounded.Value = 1.0004;
        Assert.Equal(1, unbounded.Value);
        unbounded.Value = 1.002;
        Assert.Equal(new[] { 1.5, 10, 1.002 }, written);

        // A range that is no whole number of steps snaps down to the last step inside it.
        var coarse = new CameraParameterItemViewModel("Gain", "", 0, 0, 1, 0.4, 1, written.Add);
        coarse.DisplayValue = "1";
        Assert.Equal((0.8, 0.8), (coarse.Value, written[^1]));
    }

    [Fact]
    public void CameraAndCalibrationItems_DisplayText()
    {
        var log = new RecordingLog();
        var simulator = new SimulatorCamera(log);
        var item = new CameraItemViewModel(simulator);
        Assert.Equal("SIM001 (Simulator-1)", item.DisplayName);
        Assert.True(item.IsSimulated);
        Assert.Equal(simulator.SimulationReason, item.SimulationReason);
        var vendor = new CameraItemViewModel(new UnavailableSdkCamera(log, "OPT-1", "SN", "OPT", "none"));
        Assert.Equal((false, ""), (vendor.IsSimulated, vendor.SimulationReason));

        var id = Guid.NewGuid();
        // A blank name falls back to the id in N format and an empty type to a dash. Without a
        // CameraKey, the display name is just the name.
        var calibration = new CameraCalibrationItemViewModel(new VisionCalibrationInfo { Id = id, Name = " ", CalibrationType = "" });
        Assert.Equal((id.ToString("N"), "-", id.ToString("N")), (calibration.Name, calibration.CalibrationType, calibration.DisplayName));
        var keyed = new CameraCalibrationItemViewModel(new VisionCalibrationInfo { Id = id, Name = "Grid", CameraKey = "SIM001" });
        Assert.Equal("SIM001 / Grid", keyed.DisplayName);
    }
}
