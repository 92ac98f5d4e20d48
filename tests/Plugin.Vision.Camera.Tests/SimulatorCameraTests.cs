/*
 * Tests SimulatorCamera on its own, without a host: ConnectedAsync builds one with a RecordingLog
 * and requires the connection to succeed, and CaptureAsync pulls one frame and fails the test
 * unless the result is a CapturedImage. The tests cover the built-in moving-bar pattern,
 * single-file and folder image sources with their cache strategies, live capture through the
 * ImageCaptured event, and parameters that change the frame or are read back.
 */
using Plugin.Vision.Camera.Drivers;
using SDM.Vision.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Plugin.Vision.Camera.Tests;

public class SimulatorCameraTests
{
    private static async Task<SimulatorCamera> ConnectedAsync()
    {
        var camera = new SimulatorCamera(new RecordingLog());
        Assert.True(await camera.ConnectAsync());
        return camera;
    }

    /// <summary>
    /// Assert.IsType fails on null and on any type other than exactly CapturedImage.
    /// </summary>
    private static async Task<CapturedImage> CaptureAsync(SimulatorCamera camera) =>
        Assert.IsType<CapturedImage>(await camera.CaptureAsync());

    [Fact]
    public async Task TestPattern_GrayFramesWithABarMovingSevenPixels()
    {
        var camera = await ConnectedAsync();
        var first = await CaptureAsync(camera);
        var second = await CaptureAsync(camera);

        // The default pattern is 1280x1024, one channel, 8 bits per pixel.
        Assert.Equal((1280, 1024, 1, 8), (first.Width, first.Height, first.Channels, first.BitsPerPixel));
        Assert.Equal(first.FrameNumber + 1, second.FrameNumber);
        // The bar is the only place with value 220; compare its right edge on the first row.
        static int BarRightEdge(CapturedImage image) => Array.LastIndexOf(image.Data, (byte)220, image.Width - 1, image.Width);
        Assert.Equal(BarRightEdge(first) + 7, BarRightEdge(second));
    }

    [Fact]
    public async Task SingleFile_ComesBackWithItsPixels_BadPathsAreRefused_UndecodableFallsBack()
    {
        using var temp = new TempFolder();
        var path = temp.File("color.png");
        // A 40x30 RGB image with a single known pixel at x 3, y 2: R 15, G 14, B 100.
        using (var image = new Image<Rgb24>(40, 30))
        {
            image[3, 2] = new Rgb24(15, 14, 100);
            image.Save(path);
        }
        var camera = await ConnectedAsync();

        Assert.True(camera.ConfigureImageSource(SimulatorImageSourceKind.SingleFile, path));
        var frame = await CaptureAsync(camera);
        Assert.Equal((40, 30, 3, VisionImagePixelFormat.Bgr24), (frame.Width, frame.Height, frame.Channels, frame.PixelFormat));
        // Byte offset of that pixel: (row 2 × width 40 + column 3) × 3 bytes = 83 × 3 = 249.
        var pixel = (2 * 40 + 3) * 3;
        // Channels come back in B, G, R order, so the bytes read 100, 14, 15.
        Assert.Equal(new byte[] { 100, 14, 15 }, frame.Data[pixel..(pixel + 3)]);

        File.WriteAllText(temp.File("notes.txt"), "text");
        // A missing file and a file that is not an image are both refused, and the previously
        // configured file stays in force.
        Assert.False(camera.ConfigureImageSource(SimulatorImageSourceKind.SingleFile, temp.File("missing.png")));
        Assert.False(camera.ConfigureImageSource(SimulatorImageSourceKind.SingleFile, temp.File("notes.txt")));
        Assert.Equal((SimulatorImageSourceKind.SingleFile, path), (camera.ImageSourceKind, camera.ImageSourcePath));

        File.WriteAllText(temp.File("broken.png"), "not an image");
        // A .png that cannot be decoded is accepted, but capture then falls back to the 1280x1024
        // mono pattern.
        Assert.True(camera.ConfigureImageSource(SimulatorImageSourceKind.SingleFile, temp.File("broken.png")));
        var fallback = await CaptureAsync(camera);
        Assert.Equal((1280, 1024, 1), (fallback.Width, fallback.Height, fallback.Channels));
    }

    [Fact]
    public async Task Folder_PlaysInNameOrderAndCachesByStrategy()
    {
        using var temp = new TempFolder();
        // The widths 20, 10 and 30 tell the files apart; the name order A, b, c ignores case and
        // mixes png and bmp.
        Images.WriteGray(temp.File("b.png"), 20, 4);
        Images.WriteGray(temp.File("A.png"), 10, 4);
        Images.WriteGray(temp.File("c.bmp"), 30, 4);
        var camera = await ConnectedAsync();

        Assert.True(camera.ConfigureImageSource(SimulatorImageSourceKind.Folder, temp.Path, SimulatorFolderCacheStrategy.OnDemand, 8));
        var frames = new List<CapturedImage>();
        for (var i = 0; i < 7; i++)
            frames.Add(await CaptureAsync(camera));
        // Seven captures wrap around the three files: A, b, c, A, b, c, A.
        Assert.Equal(new[] { 10, 20, 30, 10, 20, 30, 10 }, frames.Select(f => f.Width));
        // OnDemand decodes again on every capture, so no two captures of a file share pixels.
        Assert.NotSame(frames[0].Data, frames[3].Data);
        Assert.NotSame(frames[3].Data, frames[6].Data);

        // ReadAheadWindow keeps the decoded images: once its background loads settle, repeated
        // captures of a file share one buffer.
        Assert.True(camera.ConfigureImageSource(SimulatorImageSourceKind.Folder, temp.Path, SimulatorFolderCacheStrategy.ReadAheadWindow, 8));
        // Each round captures three frames, so with three files `again` is the same file as
        // `previous`; the loop waits up to 50 × 20 ms for the background loads to finish.
        var previous = await CaptureAsync(camera);
        var shared = false;
        for (var round = 0; round < 50 && !shared; round++)
        {
            await Task.Delay(20);
            await CaptureAsync(camera);
            await CaptureAsync(camera);
            var again = await CaptureAsync(camera);
            shared = ReferenceEquals(previous.Data, again.Data);
            previous = again;
        }
        Assert.True(shared);

        // A window size of 0 is raised to 1.
        Assert.True(camera.ConfigureImageSource(SimulatorImageSourceKind.Folder, temp.Path, SimulatorFolderCacheStrategy.ReadAheadWindow, 0));
        Assert.Equal(1, camera.FolderCacheWindowSize);
        // ConfigureFolderCache changes the strategy without a path, and a window of 1000 is capped
        // at 512.
        Assert.True(camera.ConfigureFolderCache(SimulatorFolderCacheStrategy.ReadAheadWindow, 1000));
        Assert.Equal(512, camera.FolderCacheWindowSize);
    }

    [Fact]
    public async Task Live_RaisesFramesUntilStopped()
    {
        var camera = await ConnectedAsync();
        // At 100 frames per second three frames arrive well within the 10-second wait.
        camera.SetFrameRate(100);
        var count = 0;
        var threeFrames = new TaskCompletionSource();
        camera.ImageCaptured += _ =>
        {
            // Interlocked is used because the event can be raised on a thread other than the
            // test's.
            if (Interlocked.Increment(ref count) == 3) threeFrames.TrySetResult();
        };

        await camera.StartContinuousAsync();
        await threeFrames.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await camera.StopContinuousAsync();
        // Once stopped, no frame may arrive during the next 100 ms.
        var stoppedAt = Volatile.Read(ref count);
        await Task.Delay(100);
        Assert.Equal(stoppedAt, Volatile.Read(ref count));
    }

    [Fact]
    public async Task Parameters_RoiChangesTheFrameAndSettingsReadBack()
    {
        var camera = await ConnectedAsync();
        Assert.True(camera.SetImageRoi(new CameraRoi(10, 20, 320, 240)));
        Assert.True(camera.SetFrameRate(30));
        camera.SetExposure(5000);
        camera.SetGain(3.5);
        Assert.True(camera.SetTriggerMode(new CameraTriggerSettings(TriggerMode.ExternalPA, CameraTriggerSource.Line0, CameraTriggerActivation.RisingEdge)));

        var frame = await CaptureAsync(camera);
        // The ROI sets the captured frame size to 320x240.
        Assert.Equal((320, 240), (frame.Width, frame.Height));
        var p = camera.GetParams();
        Assert.Equal((30d, 5000d, 3.5, TriggerMode.ExternalPA, CameraTriggerSource.Line0),
            (p.FrameRate, p.ExposureUs, p.Gain, p.TriggerMode, p.TriggerSource));
    }
}
