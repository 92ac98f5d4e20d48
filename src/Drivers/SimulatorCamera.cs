/*
 * Simulates a camera that produces frames from a moving 8-bit test pattern, a single image file,
 * or a folder of image files cycled in name order. Single captures and the background continuous
 * loop both build frames through CreateFrameAsync. A failed load is logged through a gate and
 * falls back to the test pattern. Source settings, the folder path list, the decoded image cache
 * and the set of in-flight preloads are all guarded by _sourceLock. A version counter bumped on
 * every reconfiguration lets loads started for an older source be dropped. Folder caching preloads
 * everything, keeps a read-ahead window, or decodes each frame on demand.
 */
using SDM.Core.Abstractions;
using SDM.Core.Diagnostics;
using SDM.Plugin.SDK.Diagnostics;
using SDM.UI.Foundation.Mvvm;
using SDM.Vision.Abstractions;
using SDM.Vision.Algorithms.ImageProcessing;
using SDM.Vision.Models;

namespace Plugin.Vision.Camera.Drivers;

/// <summary>
/// Through ISimulationAware, IsSimulated is always true for this driver.
/// </summary>
public class SimulatorCamera : CameraBase, ISimulationAware
{
    private const int DefaultWidth = 1280;
    private const int DefaultHeight = 1024;
    private const double DefaultExposureUs = 10000;
    private const double DefaultGain = 1;
    private const double MinFrameIntervalMs = 1;
    /// <summary>
    /// Continuous test-pattern frames rotate through this many buffers, so the fourth frame reuses
    /// and overwrites the array handed out with the first.
    /// </summary>
    private const int ContinuousBufferCount = 3;
    /// <summary>
    /// The window size is clamped into the Min..Max range by NormalizeFolderCacheWindowSize.
    /// </summary>
    private const int DefaultFolderCacheWindowSize = 8;
    private const int MinFolderCacheWindowSize = 1;
    private const int MaxFolderCacheWindowSize = 512;
    /// <summary>
    /// Compared case-insensitively against Path.GetExtension, so a file named with a capitalised
    /// extension still matches.
    /// </summary>
    private static readonly string[] SupportedImageExtensions = [".bmp", ".jpg", ".jpeg", ".png", ".tif", ".tiff"];

    private readonly object _continuousBufferLock = new();
    private readonly object _sourceLock = new();
    private readonly byte[][] _continuousFrameBuffers = new byte[ContinuousBufferCount][];
    /// <summary>
    /// Decoded folder images keyed by file path, case-insensitive; every frame built from an entry
    /// shares its pixel array.
    /// </summary>
    private readonly Dictionary<string, CachedSimulatorImage> _folderImageCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths handed to a background preload but not yet finished, so the same file is not queued
    /// twice.
    /// </summary>
    private readonly HashSet<string> _folderPreloadInFlight = new(StringComparer.OrdinalIgnoreCase);
    private readonly ManagedImageCodec _imageCodec = new();
    private readonly FailureLogGate _logGate = new();
    private Task? _continuousTask;
    /// <summary>
    /// Starts at -1 so the first increment in GetContinuousFrameBuffer selects slot 0.
    /// </summary>
    private int _continuousBufferIndex = -1;
    private int _folderCacheWindowSize = DefaultFolderCacheWindowSize;
    /// <summary>
    /// Next position in _folderImagePaths; it wraps to 0 after the last file and is reset on every
    /// reconfiguration.
    /// </summary>
    private int _folderImageIndex;
    /// <summary>
    /// Bumped by each ConfigureImageSource call; a load stamped with an older value is not stored
    /// in the cache.
    /// </summary>
    private int _folderSourceVersion;
    private string _imageSourcePath;
    private string[] _folderImagePaths = [];
    private SimulatorFolderCacheStrategy _folderCacheStrategy = SimulatorFolderCacheStrategy.ReadAheadWindow;
    private SimulatorImageSourceKind _imageSourceKind = SimulatorImageSourceKind.DynamicTestPattern;
    /// <summary>
    /// Cancels preloads belonging to the current folder source; null whenever the source is not a
    /// folder.
    /// </summary>
    private CancellationTokenSource? _folderPreloadCts;

    public SimulatorCamera(ILogService logger) : base(logger)
    {
        // The defaults match WidthMax and HeightMax reported by GetParams, so a new instance
        // starts at full size.
        WidthCore = DefaultWidth;
        HeightCore = DefaultHeight;
        ExposureUsCore = DefaultExposureUs;
        GainCore = DefaultGain;
    }

    public bool IsSimulated => true;

    public string SimulationReason => "内置模拟相机，图像来自测试图/文件源，非真实硬件";

    public override string Id => "Simulator-1";

    public override string SerialNo => "SIM001";

    public SimulatorImageSourceKind ImageSourceKind
    {
        get
        {
            lock (_sourceLock)
                return _imageSourceKind;
        }
    }

    public string? ImageSourcePath
    {
        get
        {
            lock (_sourceLock)
                return _imageSourcePath;
        }
    }

    public SimulatorFolderCacheStrategy FolderCacheStrategy
    {
        get
        {
            lock (_sourceLock)
                return _folderCacheStrategy;
        }
    }

    public int FolderCacheWindowSize
    {
        get
        {
            lock (_sourceLock)
                return _folderCacheWindowSize;
        }
    }

    /// <summary>
    /// Keeps the current cache strategy and window size and changes only the source.
    /// </summary>
    public bool ConfigureImageSource(SimulatorImageSourceKind kind, string? path) =>
        ConfigureImageSource(kind, path, FolderCacheStrategy, FolderCacheWindowSize);

    /// <summary>
    /// Returns false and leaves the previous source untouched when the new one is invalid;
    /// otherwise it swaps every source field at once and starts the initial preload.
    /// </summary>
    public bool ConfigureImageSource(
        SimulatorImageSourceKind kind,
        string? path,
        SimulatorFolderCacheStrategy folderCacheStrategy,
        int folderCacheWindowSize)
    {
        // A null or whitespace-only path counts as no path; any other path is trimmed.
        var normalizedPath = string.IsNullOrWhiteSpace(path) ? null : path.Trim();
        // The folder is listed from disk before the lock is taken, and only for the Folder kind.
        var folderImagePaths = kind == SimulatorImageSourceKind.Folder && normalizedPath != null
            ? EnumerateSupportedImages(normalizedPath)
            : [];
        if (!IsValidImageSource(kind, normalizedPath, folderImagePaths))
        {
            Logger.Warn($"[SimCamera] 图像源无效: kind={kind}, path={normalizedPath}");
            return false;
        }

        // For example, a requested window of 0 becomes 1 and 1000 becomes 512.
        var normalizedWindowSize = NormalizeFolderCacheWindowSize(folderCacheWindowSize);
        CancellationTokenSource? previousPreloadCts;
        CancellationTokenSource? nextPreloadCts = null;
        int sourceVersion;
        // All source fields change together, so a capture's snapshot never mixes the old and new
        // source. Loads still running for the old version may finish, but the version check keeps
        // them out of the cache.
        lock (_sourceLock)
        {
            previousPreloadCts = _folderPreloadCts;
            _folderPreloadCts = kind == SimulatorImageSourceKind.Folder
                ? new CancellationTokenSource()
                : null;
            nextPreloadCts = _folderPreloadCts;
            _imageSourceKind = kind;
            _imageSourcePath = kind == SimulatorImageSourceKind.DynamicTestPattern
                ? null
                : normalizedPath;
            _folderCacheStrategy = folderCacheStrategy;
            _folderCacheWindowSize = normalizedWindowSize;
            _folderImagePaths = folderImagePaths;
            _folderImageCache.Clear();
            _folderPreloadInFlight.Clear();
            _folderImageIndex = 0;
            sourceVersion = ++_folderSourceVersion;
        }
        // The old token is cancelled after the lock is released, which stops the remaining files
        // of the old source's preload batches.
        previousPreloadCts?.Cancel();

        // For non-folder kinds the path array is empty, so this returns at once.
        StartInitialFolderPreload(folderImagePaths, sourceVersion, nextPreloadCts?.Token ?? CancellationToken.None);
        Logger.Info($"[SimCamera] 图像源已切换: kind={kind}, path={normalizedPath ?? "<pattern>"}, cache={folderCacheStrategy}, window={normalizedWindowSize}");
        return true;
    }

    /// <summary>
    /// Reapplies the current kind and path with new cache settings. This goes through a full
    /// reconfiguration: the folder is rescanned, the cache cleared and playback restarts at the
    /// first file. It fails if the folder no longer holds any supported image.
    /// </summary>
    public bool ConfigureFolderCache(SimulatorFolderCacheStrategy strategy, int windowSize)
    {
        SimulatorImageSourceKind kind;
        string? path;
        lock (_sourceLock)
        {
            kind = _imageSourceKind;
            path = _imageSourcePath;
        }

        return ConfigureImageSource(kind, path, strategy, windowSize);
    }

    /// <summary>
    /// No hardware is involved, so connecting only logs and always succeeds.
    /// </summary>
    protected override Task<bool> ConnectCoreAsync(CancellationToken ct)
    {
        Logger.Info("[SimCamera] 连接相机: " + Id);
        return Task.FromResult(true);
    }

    protected override Task DisconnectCoreAsync(CancellationToken ct = default)
    {
        Logger.Info("[SimCamera] 断开相机: " + Id);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A single capture always gets a freshly allocated test-pattern buffer rather than a shared
    /// continuous one.
    /// </summary>
    protected override async Task<CapturedImage> CaptureCoreAsync(CancellationToken ct)
    {
        var image = await CreateFrameAsync(false, ct).ConfigureAwait(false);
        Logger.Debug($"[SimCamera] 采集图像: Frame#{image.FrameNumber}");
        return image;
    }

    /// <summary>
    /// The loop runs on the thread pool and watches ct itself. Passing None to Task.Run means the
    /// loop still starts if ct is already cancelled and then exits on its first check.
    /// </summary>
    protected override Task StartContinuousCoreAsync(CancellationToken ct)
    {
        _continuousTask = Task.Run(() => ContinuousCaptureLoopAsync(ct), CancellationToken.None);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only waits for the loop, which ends once IsContinuousCore is false or its own token is
    /// cancelled. A cancellation not caused by ct is ignored, while cancellation of ct propagates
    /// to the caller; _continuousTask is cleared either way.
    /// </summary>
    protected override async Task StopContinuousCoreAsync(CancellationToken ct)
    {
        var task = _continuousTask;
        if (task == null)
            return;

        try
        {
            await task.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
        }
        finally
        {
            _continuousTask = null;
        }
    }

    /// <summary>
    /// The delay follows frame creation, so each cycle lasts the frame-build time plus the
    /// interval. Cancellation of ct ends the loop silently; any other exception is logged and also
    /// ends it.
    /// </summary>
    private async Task ContinuousCaptureLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && IsContinuousCore)
            {
                var image = await CreateFrameAsync(true, ct).ConfigureAwait(false);
                RaiseImageCaptured(image);
                await Task.Delay(GetFrameInterval(), ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Logger.Error("[SimCamera] 连续采集异常: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Current values come from the base class fields; the ranges are fixed for this driver.
    /// </summary>
    public override CameraParams GetParams() => new()
    {
        Width = WidthCore,
        Height = HeightCore,
        OffsetX = OffsetXCore,
        OffsetY = OffsetYCore,
        WidthMax = DefaultWidth,
        HeightMax = DefaultHeight,
        WidthMin = 1,
        HeightMin = 1,
        ExposureUs = ExposureUsCore,
        ExposureMinUs = 100,
        ExposureMaxUs = 1000000,
        ExposureIncrementUs = 1,
        ExposureDecimalPlaces = 0,
        Gain = GainCore,
        GainMin = 0,
        GainMax = 24,
        GainIncrement = 0.01,
        GainDecimalPlaces = 2,
        FrameRate = FrameRateCore,
        FrameRateMin = 1,
        FrameRateMax = 120,
        FrameRateIncrement = 0.1,
        FrameRateDecimalPlaces = 1,
        RoiIncrement = 1,
        TriggerMode = TriggerSettingsCore.Mode,
        TriggerSource = TriggerSettingsCore.Source,
        TriggerActivation = TriggerSettingsCore.Activation,
        SupportsRoi = true
    };

    /// <summary>
    /// For example, 30 fps gives 33.33 ms, and any rate below 1 is treated as 1, giving 1000 ms.
    /// MinFrameIntervalMs sets a 1 ms floor.
    /// </summary>
    private TimeSpan GetFrameInterval()
    {
        var fps = Math.Max(FrameRateCore, 1);
        return TimeSpan.FromMilliseconds(Math.Max(MinFrameIntervalMs, 1000.0 / fps));
    }

    /// <summary>
    /// The source is read once as a snapshot, so the kind, path and version used for this frame
    /// stay consistent even if the source is reconfigured meanwhile.
    /// </summary>
    private async Task<CapturedImage> CreateFrameAsync(bool reuseContinuousBuffer, CancellationToken ct)
    {
        var source = GetImageSourceSnapshot();
        if (source.Kind == SimulatorImageSourceKind.DynamicTestPattern)
            return GenerateTestImage(reuseContinuousBuffer);

        var folderImageIndex = -1;
        // The Folder kind advances the shared index; an empty list yields a null path, which skips
        // to the test pattern.
        var path = source.Kind == SimulatorImageSourceKind.Folder
            ? GetNextFolderImagePath(out folderImageIndex)
            : source.Path;
        if (!string.IsNullOrWhiteSpace(path))
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                if (source.Kind == SimulatorImageSourceKind.Folder)
                {
                    // Read-ahead is queued before eviction. With 10 files, a window of 3 and
                    // current index 4, images 5, 6 and 7 are queued while the cache keeps 4, 5 and
                    // 6. Image 7 is dropped if it is stored before the next eviction but survives
                    // once the index moves to 5.
                    var cached = await GetFolderImageAsync(path, source.Version, ct).ConfigureAwait(false);
                    QueueReadAheadIfNeeded(folderImageIndex, source.Version);
                    EvictFolderCacheIfNeeded(folderImageIndex);
                    // When the gate reports that this path has recovered, one info line is logged,
                    // including the count of warnings held back meanwhile.
                    if (_logGate.Recovered(out var suppressed, path))
                        Logger.Info("[SimCamera] 图像源已恢复: " + path + (suppressed > 0 ? $"（其间抑制 {suppressed} 条重复日志）" : ""));
                    // The frame number is incremented atomically so a single capture and the
                    // continuous loop never share one.
                    return CreateCapturedImage(cached, Interlocked.Increment(ref FrameNumberCore));
                }

                // A SingleFile source is decoded again on every frame; it never uses the folder
                // cache.
                var image = await _imageCodec.LoadAsync(path, ct).ConfigureAwait(false);
                CompleteImageMetadata(image, Interlocked.Increment(ref FrameNumberCore), source.Kind, source.FolderCacheStrategy);
                if (_logGate.Recovered(out var suppressedOnLoad, path))
                    Logger.Info("[SimCamera] 图像源已恢复: " + path + (suppressedOnLoad > 0 ? $"（其间抑制 {suppressedOnLoad} 条重复日志）" : ""));
                return image;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so that cancellation is not turned into a test-pattern fallback.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged, if the gate allows it, and falls through to the
                // test pattern below.
                if (_logGate.ShouldLog(ex.Message, path)) Logger.Warn("[SimCamera] 加载图像源失败，回退测试图: " + path + ", " + ex.Message);
            }
        }

        return GenerateTestImage(reuseContinuousBuffer);
    }

    /// <summary>
    /// Builds an 8-bit single-channel frame sized by the current width and height.
    /// </summary>
    private CapturedImage GenerateTestImage(bool reuseContinuousBuffer = false)
    {
        var width = WidthCore;
        var height = HeightCore;
        var pixelCount = width * height;
        var data = reuseContinuousBuffer ? GetContinuousFrameBuffer(pixelCount) : new byte[pixelCount];
        var frameNumber = Interlocked.Increment(ref FrameNumberCore);
        FillTestPattern(data, width, height, frameNumber);

        return new CapturedImage
        {
            Data = data,
            Width = width,
            Height = height,
            Channels = 1,
            BitsPerPixel = 8,
            CameraId = Id,
            FrameNumber = frameNumber,
            Timestamp = DateTime.Now
        };
    }

    /// <summary>
    /// Slots are used round robin: calls 1, 2, 3 and 4 get slots 0, 1, 2 and 0. A slot is
    /// reallocated when the requested size differs, for example after the width or height changes.
    /// </summary>
    private byte[] GetContinuousFrameBuffer(int pixelCount)
    {
        lock (_continuousBufferLock)
        {
            _continuousBufferIndex = (_continuousBufferIndex + 1) % ContinuousBufferCount;
            var buffer = _continuousFrameBuffers[_continuousBufferIndex];
            if (buffer == null || buffer.Length != pixelCount)
            {
                buffer = new byte[pixelCount];
                _continuousFrameBuffers[_continuousBufferIndex] = buffer;
            }

            return buffer;
        }
    }

    /// <summary>
    /// Overwrites whatever camera id, frame number and timestamp the codec set, and records which
    /// source kind and cache strategy produced the image.
    /// </summary>
    private void CompleteImageMetadata(CapturedImage image, long frameNumber, SimulatorImageSourceKind sourceKind, SimulatorFolderCacheStrategy folderCacheStrategy)
    {
        image.CameraId = Id;
        image.FrameNumber = frameNumber;
        image.Timestamp = DateTime.Now;
        image.Metadata["SimulatorSourceKind"] = sourceKind.ToString();
        image.Metadata["SimulatorFolderCacheStrategy"] = folderCacheStrategy.ToString();
    }

    private SimulatorImageSourceSnapshot GetImageSourceSnapshot()
    {
        lock (_sourceLock)
            return new SimulatorImageSourceSnapshot(_imageSourceKind, _imageSourcePath, _folderCacheStrategy, _folderCacheWindowSize, _folderSourceVersion);
    }

    /// <summary>
    /// With three files the returned indices run 0, 1, 2, 0 and so on; imageIndex stays -1 when the
    /// list is empty.
    /// </summary>
    private string? GetNextFolderImagePath(out int imageIndex)
    {
        lock (_sourceLock)
        {
            imageIndex = -1;
            if (_folderImagePaths.Length == 0)
                return null;

            var index = _folderImageIndex % _folderImagePaths.Length;
            _folderImageIndex = (_folderImageIndex + 1) % _folderImagePaths.Length;
            imageIndex = index;
            return _folderImagePaths[index];
        }
    }

    /// <summary>
    /// A cache hit returns at once. A miss decodes on the calling thread without checking
    /// _folderPreloadInFlight, so a frame may decode a file that a preload is already loading.
    /// </summary>
    private async Task<CachedSimulatorImage> GetFolderImageAsync(string path, int sourceVersion, CancellationToken ct)
    {
        var cached = TryGetFolderImageCache(path);
        if (cached != null)
            return cached;

        cached = await LoadCachedImageAsync(path, ct).ConfigureAwait(false);
        lock (_sourceLock)
        {
            // Stored only if the source is unchanged since the snapshot and the strategy keeps
            // images; under OnDemand each frame decodes again.
            if (_folderSourceVersion == sourceVersion && _folderCacheStrategy != SimulatorFolderCacheStrategy.OnDemand)
                _folderImageCache[path] = cached;
        }

        return cached;
    }

    private CachedSimulatorImage? TryGetFolderImageCache(string path)
    {
        lock (_sourceLock)
            return _folderImageCache.TryGetValue(path, out var cached) ? cached : null;
    }

    private async Task<CachedSimulatorImage> LoadCachedImageAsync(string path, CancellationToken ct)
    {
        var image = await _imageCodec.LoadAsync(path, ct).ConfigureAwait(false);
        // The decoded pixel array is kept as-is inside the cache record.
        return new CachedSimulatorImage(path, image.Data, image.Width, image.Height, image.Channels, image.BitsPerPixel, image.PixelFormat);
    }

    /// <summary>
    /// Frames from one cache entry share its Data array, so changing one frame's pixels also
    /// changes later frames of that file while the entry stays cached.
    /// </summary>
    private CapturedImage CreateCapturedImage(CachedSimulatorImage cached, long frameNumber)
    {
        var image = new CapturedImage
        {
            Data = cached.Data,
            Width = cached.Width,
            Height = cached.Height,
            Channels = cached.Channels,
            BitsPerPixel = cached.BitsPerPixel,
            PixelFormat = cached.PixelFormat,
            SourcePath = cached.SourcePath
        };
        // Reads the strategy current at this moment, not the one in the capture's snapshot.
        CompleteImageMetadata(image, frameNumber, SimulatorImageSourceKind.Folder, FolderCacheStrategy);
        image.Metadata["SimulatorCached"] = true;
        return image;
    }

    /// <summary>
    /// With 20 files and a window of 8, indices 0 to 7 are queued under ReadAheadWindow and all 20
    /// under PreloadAll.
    /// </summary>
    private void StartInitialFolderPreload(string[] folderImagePaths, int sourceVersion, CancellationToken ct)
    {
        if (folderImagePaths.Length == 0 || ct.IsCancellationRequested)
            return;

        // PreloadAll loads every file; otherwise the first window of images, capped at the file
        // count. OnDemand preloads nothing.
        var count = FolderCacheStrategy == SimulatorFolderCacheStrategy.PreloadAll
            ? folderImagePaths.Length
            : Math.Min(FolderCacheWindowSize, folderImagePaths.Length);
        // The strategy is read again from the current state, not from the caller.
        if (FolderCacheStrategy == SimulatorFolderCacheStrategy.OnDemand || count <= 0)
            return;

        QueueFolderPreload(Enumerable.Range(0, count).ToArray(), sourceVersion, ct);
    }

    /// <summary>
    /// Only ReadAheadWindow reads ahead. It queues the next windowSize indices after the current
    /// one, wrapping around the list. With 5 files, window 8 and current index 3, count is 5 and
    /// the indices are 4, 0, 1, 2 and 3; already cached ones are skipped later.
    /// </summary>
    private void QueueReadAheadIfNeeded(int currentIndex, int sourceVersion)
    {
        string[] paths;
        CancellationToken ct;
        SimulatorFolderCacheStrategy strategy;
        int windowSize;
        lock (_sourceLock)
        {
            if (currentIndex < 0 || _folderPreloadCts == null)
                return;

            strategy = _folderCacheStrategy;
            windowSize = _folderCacheWindowSize;
            paths = _folderImagePaths;
            ct = _folderPreloadCts.Token;
        }

        if (strategy != SimulatorFolderCacheStrategy.ReadAheadWindow || paths.Length == 0)
            return;

        var count = Math.Min(windowSize, paths.Length);
        var indices = Enumerable.Range(1, count)
            .Select(offset => (currentIndex + offset) % paths.Length)
            .ToArray();
        QueueFolderPreload(indices, sourceVersion, ct);
    }

    /// <summary>
    /// Filtering happens under the lock. A stale version drops the whole request; out-of-range,
    /// cached or in-flight paths are skipped. Each kept path is marked in flight before the lock is
    /// released, so concurrent calls cannot queue it twice.
    /// </summary>
    private void QueueFolderPreload(int[] imageIndices, int sourceVersion, CancellationToken ct)
    {
        if (imageIndices.Length == 0)
            return;

        var pathsToLoad = new List<string>(imageIndices.Length);
        lock (_sourceLock)
        {
            if (_folderSourceVersion != sourceVersion)
                return;

            foreach (var index in imageIndices)
            {
                if (index < 0 || index >= _folderImagePaths.Length)
                    continue;
                var path = _folderImagePaths[index];
                if (_folderImageCache.ContainsKey(path) || _folderPreloadInFlight.Contains(path))
                    continue;
                _folderPreloadInFlight.Add(path);
                pathsToLoad.Add(path);
            }
        }

        if (pathsToLoad.Count == 0)
            return;

        // Files load one after another in a background task. The first failure or cancellation
        // stops the rest of the batch.
        AsyncUi.FireAndForget(
            () => Task.Run(async () =>
            {
                try
                {
                    foreach (var path in pathsToLoad)
                    {
                        ct.ThrowIfCancellationRequested();
                        var cached = await LoadCachedImageAsync(path, ct).ConfigureAwait(false);
                        lock (_sourceLock)
                        {
                            // Stored only while the source version is unchanged and the strategy
                            // still keeps images.
                            if (_folderSourceVersion == sourceVersion && _folderCacheStrategy != SimulatorFolderCacheStrategy.OnDemand)
                                _folderImageCache[path] = cached;
                            _folderPreloadInFlight.Remove(path);
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    Logger.Warn("[SimCamera] 文件夹图像预读失败: " + ex.Message);
                }
                finally
                {
                    // Every path of the batch is unmarked, including ones never loaded, so a later
                    // request can queue them again.
                    lock (_sourceLock)
                    {
                        foreach (var path in pathsToLoad)
                            _folderPreloadInFlight.Remove(path);
                    }
                }
            }, CancellationToken.None),
            "SimCamera.Preload");
    }

    /// <summary>
    /// Applies only to ReadAheadWindow with more files than the window. It keeps the current image
    /// and the next window minus one images, wrapping around, and drops every other cached entry.
    /// </summary>
    private void EvictFolderCacheIfNeeded(int currentIndex)
    {
        lock (_sourceLock)
        {
            if (_folderCacheStrategy != SimulatorFolderCacheStrategy.ReadAheadWindow ||
                currentIndex < 0 ||
                _folderImagePaths.Length <= _folderCacheWindowSize)
            {
                return;
            }

            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var offset = 0; offset < _folderCacheWindowSize; offset++)
                keep.Add(_folderImagePaths[(currentIndex + offset) % _folderImagePaths.Length]);

            foreach (var path in _folderImageCache.Keys.Where(path => !keep.Contains(path)).ToArray())
                _folderImageCache.Remove(path);
        }
    }

    /// <summary>
    /// Lists only the top-level files, not subfolders, sorted by path ignoring case; a missing
    /// folder yields an empty array.
    /// </summary>
    private static string[] EnumerateSupportedImages(string folderPath)
    {
        if (!Directory.Exists(folderPath))
            return [];

        return Directory.EnumerateFiles(folderPath)
            .Where(IsSupportedImagePath)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A folder source is valid only if it holds at least one supported image. A single file must
    /// exist and have a supported extension. Any unknown kind is rejected.
    /// </summary>
    private static bool IsValidImageSource(SimulatorImageSourceKind kind, string? path, string[] folderImagePaths) => kind switch
    {
        SimulatorImageSourceKind.DynamicTestPattern => true,
        SimulatorImageSourceKind.SingleFile => path != null && File.Exists(path) && IsSupportedImagePath(path),
        SimulatorImageSourceKind.Folder => path != null && folderImagePaths.Length > 0,
        _ => false
    };

    private static int NormalizeFolderCacheWindowSize(int windowSize) =>
        Math.Min(MaxFolderCacheWindowSize, Math.Max(MinFolderCacheWindowSize, windowSize));

    private static bool IsSupportedImagePath(string path)
    {
        var extension = Path.GetExtension(path);
        return SupportedImageExtensions.Any(supported => string.Equals(supported, extension, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Each pixel is 72 + (x + y + offset) % 128, a diagonal ramp from 72 to 199 that shifts by one
    /// step per frame. A vertical bar of value 220 moves 7 pixels per frame and wraps at the width.
    /// At width 1280 its half-width is max(4, 16) = 16, so it is 33 pixels wide, and frame 200
    /// centres it at 1400 % 1280 = 120.
    /// </summary>
    private static void FillTestPattern(byte[] data, int width, int height, long frameNumber)
    {
        var offset = (int)(frameNumber % 256);
        var movingX = (int)((frameNumber * 7) % Math.Max(1, width));
        var movingBarHalfWidth = Math.Max(4, width / 80);

        for (var y = 0; y < height; y++)
        {
            var rowOffset = y * width;
            for (var x = 0; x < width; x++)
            {
                var pattern = ((x + y + offset) % 128);
                var value = 72 + pattern;
                if (Math.Abs(x - movingX) <= movingBarHalfWidth)
                    value = 220;

                data[rowOffset + x] = (byte)value;
            }
        }
    }

    /// <summary>
    /// Captures the source settings and version under one lock so that one frame's work uses a
    /// single consistent view.
    /// </summary>
    private sealed record SimulatorImageSourceSnapshot(
        SimulatorImageSourceKind Kind,
        string? Path,
        SimulatorFolderCacheStrategy FolderCacheStrategy,
        int FolderCacheWindowSize,
        int Version);

    /// <summary>
    /// A decoded folder image with its format details, reused across frames until it is evicted or
    /// the source changes.
    /// </summary>
    private sealed record CachedSimulatorImage(
        string SourcePath,
        byte[] Data,
        int Width,
        int Height,
        int Channels,
        int BitsPerPixel,
        VisionImagePixelFormat PixelFormat);
}
