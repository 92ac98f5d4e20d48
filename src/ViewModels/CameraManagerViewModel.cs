/*
 * Backs a WPF camera screen. It lists cameras from the camera manager, connects them, captures
 * single or live frames, edits exposure, gain, frame rate and ROI, saves and reloads per-camera
 * profiles, and picks a default calibration from an optional store. Changing the selected camera
 * is the main hub: it applies the saved profile, reloads the parameters, loads the simulator
 * image-source state, rebuilds the calibration list and refreshes the command states. Live frames
 * may arrive off the UI thread, so they are reduced under a lock to one pending frame that is
 * posted to the dispatcher and drawn into a single reused WriteableBitmap. While state is being
 * loaded from a simulator camera, a flag stops the setters from writing that state back to the
 * camera.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Plugin.Vision.Camera.Drivers;
using Plugin.Vision.Camera.Services;
using SDM.Core.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using SDM.Vision.Abstractions;
using SDM.Vision.Models;

namespace Plugin.Vision.Camera.ViewModels;

/// <summary>
/// 相机管理视图模型
/// </summary>
[Transient]
public class CameraManagerViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Fallback filter for the image-file pickers, used when localization has no text for
    /// Camera.ImageDialogFilter. Both the file-dialog service and the built-in OpenFileDialog use
    /// it.
    /// </summary>
    private const string DefaultImageDialogFilter = "图像文件|*.bmp;*.jpg;*.jpeg;*.png;*.tif;*.tiff|所有文件|*.*";
    private readonly DefaultCameraManager _cameraManager;
    private readonly ILogService _logger;
    private readonly CameraProfileService _profileService;
    private readonly ICalibrationStore? _calibrationStore;
    /// <summary>
    /// Captured once at construction and used by OnImageCaptured to marshal frames from camera
    /// threads to the UI thread.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    private readonly ILocalizationService? _localizationService;
    private readonly IFileDialogService? _fileDialogService;
    private CameraItemViewModel? _selectedCamera;
    /// <summary>
    /// The camera that live capture was started on. It is kept apart from SelectedCamera so that
    /// stopping and disposing detach from the right camera.
    /// </summary>
    private ICamera? _liveCamera;
    private CameraCalibrationItemViewModel? _selectedCalibration;
    private CameraImageSourceOptionViewModel? _selectedImageSourceOption;
    private CameraFolderCacheStrategyOptionViewModel? _selectedFolderCacheStrategyOption;
    private BitmapSource? _previewImage;
    /// <summary>
    /// The newest frame waiting to be drawn on the UI thread. Only one frame is kept, and an older
    /// frame that has not been drawn yet is overwritten. Guarded by _previewGate.
    /// </summary>
    private CapturedImage? _pendingPreviewImage;
    /// <summary>
    /// One bitmap reused for every preview frame. It is rebuilt only when the frame size or pixel
    /// format changes.
    /// </summary>
    private WriteableBitmap? _previewBitmap;
    /// <summary>
    /// True while RefreshSimulatorImageSource loads view state from a simulator camera. The Apply
    /// methods return early while it is set, so loading never writes back to the camera.
    /// </summary>
    private bool _isRefreshingSimulatorImageSource;
    /// <summary>
    /// True while a ProcessPendingPreviewImage call is already queued on the dispatcher. It keeps
    /// at most one such call queued at a time.
    /// </summary>
    private bool _previewDispatchQueued;
    private bool _isSimulatorCameraSelected;
    private bool _isSimulatorFolderSourceSelected;
    /// <summary>
    /// Working copy of the ROI rectangle. Each ROI parameter edit changes one field and sends the
    /// whole rectangle to the camera.
    /// </summary>
    private int _roiOffsetX;
    private int _roiOffsetY;
    private int _roiWidth;
    private int _roiHeight;
    private bool _isLiveCapturing;
    private long _frameNumber;
    private bool _hasCalibrationItems;
    /// <summary>
    /// Lock shared by the camera thread in OnImageCaptured and the UI thread in
    /// ProcessPendingPreviewImage. It covers _pendingPreviewImage and _previewDispatchQueued.
    /// </summary>
    private readonly object _previewGate = new();
    /// <summary>
    /// Starts at 8. The FolderCacheWindowSize setter never stores a value below 1.
    /// </summary>
    private int _folderCacheWindowSize = 8;
    private string _simulatorImageSourcePath = string.Empty;
    private double _exposureUs = 10000;
    private double _gain = 1.0;
    private double _frameRate = 10;
    private string _triggerMode = "Software";
    private string _statusText = "就绪";
    private string _calibrationStatusText = string.Empty;
    /// <summary>
    /// 初始化当前对象的状态或依赖。
    /// </summary>
    /// <param name="cameraManager">相机管理器。</param>
    /// <param name="logger">日志服务。</param>
    /// <param name="profileService">相机配置服务。</param>
    /// <param name="localizationService">本地化服务。</param>
    /// <param name="fileDialogService">文件对话框服务。</param>
    /// <param name="calibrationStore">视觉标定存储服务。</param>
    public CameraManagerViewModel(DefaultCameraManager cameraManager, ILogService logger, CameraProfileService profileService,
        ILocalizationService? localizationService = null, IFileDialogService? fileDialogService = null,
        ICalibrationStore? calibrationStore = null)
    {
        _cameraManager = cameraManager;
        _logger = logger;
        _profileService = profileService;
        _localizationService = localizationService;
        _fileDialogService = fileDialogService;
        _calibrationStore = calibrationStore;
        // Application.Current can be null when no WPF application exists. In that case the
        // dispatcher of the constructing thread is used instead.
        _dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        // GetText reads _localizationService, so this must come after that field is assigned.
        // Otherwise the status would always use the built-in Chinese text.
        _statusText = GetText("Camera.StatusReady", "就绪");
        _calibrationStatusText = GetText("Camera.CalibrationStatusSelectCamera", "选择相机后显示标定记录");
        Cameras = new ObservableCollection<CameraItemViewModel>();
        ParameterItems = new ObservableCollection<CameraParameterItemViewModel>();
        CalibrationItems = new ObservableCollection<CameraCalibrationItemViewModel>();
        ImageSourceOptions = new ObservableCollection<CameraImageSourceOptionViewModel>(new[]
        {
            new CameraImageSourceOptionViewModel(GetText("Camera.ImageSourceDynamicPattern", "动态测试图"), SimulatorImageSourceKind.DynamicTestPattern),
            new CameraImageSourceOptionViewModel(GetText("Camera.ImageSourceSingleFile", "单文件"), SimulatorImageSourceKind.SingleFile),
            new CameraImageSourceOptionViewModel(GetText("Camera.ImageSourceFolder", "文件夹"), SimulatorImageSourceKind.Folder)
        });
        FolderCacheStrategyOptions = new ObservableCollection<CameraFolderCacheStrategyOptionViewModel>(new[]
        {
            new CameraFolderCacheStrategyOptionViewModel(GetText("Camera.FolderCacheReadAhead", "有界预读"), SimulatorFolderCacheStrategy.ReadAheadWindow),
            new CameraFolderCacheStrategyOptionViewModel(GetText("Camera.FolderCacheOnDemand", "按需解码"), SimulatorFolderCacheStrategy.OnDemand),
            new CameraFolderCacheStrategyOptionViewModel(GetText("Camera.FolderCachePreloadAll", "全量预加载"), SimulatorFolderCacheStrategy.PreloadAll)
        });
        // Only the cache strategy gets a default here. The image-source option is set by
        // RefreshSimulatorImageSource once a camera gets selected.
        _selectedFolderCacheStrategyOption = FolderCacheStrategyOptions.FirstOrDefault();
        // Search runs synchronously on the UI thread and has no enable condition.
        SearchCommand = new RelayCommand(_ => SearchCameras());
        // Each async command is handed to AsyncUi.FireAndForget with an operation name. The second
        // lambda decides when the command is enabled; for Connect, that is a selected camera that
        // is not yet connected.
        ConnectCommand = new RelayCommand(_ => AsyncUi.FireAndForget(ConnectSelectedAsync, "Camera.Connect"), _ => SelectedCamera != null && !SelectedCamera.IsConnected);
        DisconnectCommand = new RelayCommand(_ => AsyncUi.FireAndForget(DisconnectSelectedAsync, "Camera.Disconnect"), _ => SelectedCamera != null && SelectedCamera.IsConnected);
        CaptureCommand = new RelayCommand(_ => AsyncUi.FireAndForget(CaptureAsync, "Camera.Capture"), _ => SelectedCamera != null && SelectedCamera.IsConnected);
        // Start is allowed only while connected and not already live. Stop depends only on the
        // live flag, so it stays enabled even if the selection changes during live capture.
        StartLiveCommand = new RelayCommand(_ => AsyncUi.FireAndForget(StartLiveAsync, "Camera.StartLive"), _ => SelectedCamera != null && SelectedCamera.IsConnected && !_isLiveCapturing);
        StopLiveCommand = new RelayCommand(_ => AsyncUi.FireAndForget(StopLiveAsync, "Camera.StopLive"), _ => _isLiveCapturing);
        SaveProfileCommand = new RelayCommand(_ => SaveSelectedProfile(), _ => SelectedCamera != null);
        ReloadProfileCommand = new RelayCommand(_ => ReloadSelectedProfile(), _ => SelectedCamera != null);
        BrowseImageSourceCommand = new RelayCommand(_ => BrowseSimulatorImageSource(), _ => IsSimulatorImageSourcePathEnabled);
        // Refreshing calibrations needs both a selected camera and a calibration store. Without a
        // store, the button stays disabled.
        RefreshCalibrationsCommand = new RelayCommand(_ => RefreshCalibrationSettings(), _ => SelectedCamera != null && IsCalibrationStoreAvailable);
        ClearCalibrationCommand = new RelayCommand(_ => ClearSelectedCalibration(), _ => SelectedCalibration != null);
        // Must run last. Selecting the first camera calls OnSelectedCameraChanged, which uses the
        // command properties and the option collections set up above.
        RefreshCameraList();
    }

    /// <summary>
    /// 获取或设置CameraItemViewModel集合。
    /// </summary>
    /// <returns>返回CameraItemViewModel集合。</returns>
    public ObservableCollection<CameraItemViewModel> Cameras { get; }

    /// <summary>
    /// 获取或设置CameraParameterItemViewModel集合。
    /// </summary>
    /// <returns>返回CameraParameterItemViewModel集合。</returns>
    public ObservableCollection<CameraParameterItemViewModel> ParameterItems { get; }

    /// <summary>
    /// 获取或设置CameraCalibrationItemViewModel集合。
    /// </summary>
    /// <returns>返回CameraCalibrationItemViewModel集合。</returns>
    public ObservableCollection<CameraCalibrationItemViewModel> CalibrationItems { get; }

    /// <summary>
    /// 获取或设置CameraImageSourceOptionViewModel集合。
    /// </summary>
    /// <returns>返回CameraImageSourceOptionViewModel集合。</returns>
    public ObservableCollection<CameraImageSourceOptionViewModel> ImageSourceOptions { get; }

    /// <summary>
    /// 获取或设置CameraFolderCacheStrategyOptionViewModel集合。
    /// </summary>
    /// <returns>返回CameraFolderCacheStrategyOptionViewModel集合。</returns>
    public ObservableCollection<CameraFolderCacheStrategyOptionViewModel> FolderCacheStrategyOptions { get; }

    /// <summary>
    /// 获取或设置CameraItemViewModel。
    /// </summary>
    /// <returns>返回CameraItemViewModel。</returns>
    public CameraItemViewModel? SelectedCamera
    {
        get => _selectedCamera;
        set
        {
            // The follow-up work runs only when SetProperty reports a change, so selecting the
            // same item again reloads nothing.
            if (SetProperty(ref _selectedCamera, value))
            {
                OnSelectedCameraChanged();
            }
        }
    }

    /// <summary>
    /// 获取或设置CameraCalibrationItemViewModel。
    /// </summary>
    /// <returns>返回CameraCalibrationItemViewModel。</returns>
    public CameraCalibrationItemViewModel? SelectedCalibration
    {
        get => _selectedCalibration;
        set
        {
            if (SetProperty(ref _selectedCalibration, value))
            {
                // ClearCalibrationCommand is enabled only when a calibration is selected, so it
                // must be told about each change.
                ClearCalibrationCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// 获取或设置IsCalibrationStoreAvailable。
    /// </summary>
    /// <returns>返回状态值。</returns>
    public bool IsCalibrationStoreAvailable => _calibrationStore != null;

    /// <summary>
    /// 获取或设置HasCalibrationItems。
    /// </summary>
    /// <returns>返回状态值。</returns>
    public bool HasCalibrationItems
    {
        get => _hasCalibrationItems;
        private set => SetProperty(ref _hasCalibrationItems, value);
    }

    /// <summary>
    /// 获取或设置CalibrationStatusText。
    /// </summary>
    /// <returns>返回CalibrationStatusText。</returns>
    public string CalibrationStatusText
    {
        get => _calibrationStatusText;
        private set => SetProperty(ref _calibrationStatusText, value);
    }

    /// <summary>
    /// 获取或设置IsSimulatorCameraSelected。
    /// </summary>
    /// <returns>返回状态值。</returns>
    public bool IsSimulatorCameraSelected
    {
        get => _isSimulatorCameraSelected;
        private set
        {
            if (SetProperty(ref _isSimulatorCameraSelected, value))
            {
                // IsSimulatorImageSourcePathEnabled is computed from this flag and has no backing
                // field, so its change has to be announced here.
                OnPropertyChanged(nameof(IsSimulatorImageSourcePathEnabled));
            }
        }
    }

    /// <summary>
    /// 获取或设置IsSimulatorFolderSourceSelected。
    /// </summary>
    /// <returns>返回状态值。</returns>
    public bool IsSimulatorFolderSourceSelected
    {
        get => _isSimulatorFolderSourceSelected;
        private set => SetProperty(ref _isSimulatorFolderSourceSelected, value);
    }

    /// <summary>
    /// 获取或设置CameraImageSourceOptionViewModel。
    /// </summary>
    /// <returns>返回CameraImageSourceOptionViewModel。</returns>
    public CameraImageSourceOptionViewModel? SelectedImageSourceOption
    {
        get => _selectedImageSourceOption;
        set
        {
            if (!SetProperty(ref _selectedImageSourceOption, value))
            {
                return;
            }

            // The order matters. The bindings and folder flag are updated first, then the browse
            // command, then the choice is pushed to the simulator. ApplySimulatorImageSource
            // ignores the push while a refresh is running.
            OnPropertyChanged(nameof(IsSimulatorImageSourcePathEnabled));
            RefreshSimulatorFolderSourceState();
            BrowseImageSourceCommand.RaiseCanExecuteChanged();
            ApplySimulatorImageSource();
        }
    }

    /// <summary>
    /// 获取或设置CameraFolderCacheStrategyOptionViewModel。
    /// </summary>
    /// <returns>返回CameraFolderCacheStrategyOptionViewModel。</returns>
    public CameraFolderCacheStrategyOptionViewModel? SelectedFolderCacheStrategyOption
    {
        get => _selectedFolderCacheStrategyOption;
        set
        {
            if (SetProperty(ref _selectedFolderCacheStrategyOption, value))
            {
                // ApplySimulatorFolderCache acts only when the folder source is selected. For
                // other sources, the choice is kept and later passed in through
                // ApplySimulatorImageSource.
                ApplySimulatorFolderCache();
            }
        }
    }

    /// <summary>
    /// 获取或设置FolderCacheWindowSize。
    /// </summary>
    /// <returns>返回FolderCacheWindowSize。</returns>
    public int FolderCacheWindowSize
    {
        get => _folderCacheWindowSize;
        set
        {
            // Values below 1 are raised to 1. For example, 0 or -5 is stored as 1, and 12 stays
            // 12.
            var normalized = Math.Max(1, value);
            if (SetProperty(ref _folderCacheWindowSize, normalized))
            {
                ApplySimulatorFolderCache();
            }
        }
    }

    /// <summary>
    /// 获取或设置SimulatorImageSourcePath。
    /// </summary>
    /// <returns>返回SimulatorImageSourcePath。</returns>
    public string SimulatorImageSourcePath
    {
        get => _simulatorImageSourcePath;
        set
        {
            // Null is stored as an empty string. ApplySimulatorImageSource treats a blank path as
            // missing.
            if (SetProperty(ref _simulatorImageSourcePath, value ?? string.Empty))
            {
                ApplySimulatorImageSource();
            }
        }
    }

    /// <summary>
    /// 获取或设置IsSimulatorImageSourcePathEnabled。
    /// </summary>
    /// <returns>返回状态值。</returns>
    public bool IsSimulatorImageSourcePathEnabled =>
        IsSimulatorCameraSelected && SelectedImageSourceOption?.Kind != SimulatorImageSourceKind.DynamicTestPattern;

    /// <summary>
    /// 获取或设置PreviewImage。
    /// </summary>
    /// <returns>返回PreviewImage。</returns>
    public BitmapSource? PreviewImage
    {
        get => _previewImage;
        private set => SetProperty(ref _previewImage, value);
    }

    /// <summary>
    /// 获取或设置IsLiveCapturing。
    /// </summary>
    /// <returns>返回状态值。</returns>
    public bool IsLiveCapturing
    {
        get => _isLiveCapturing;
        private set => SetProperty(ref _isLiveCapturing, value);
    }

    /// <summary>
    /// 获取或设置ExposureUs。
    /// </summary>
    /// <returns>返回ExposureUs。</returns>
    public double ExposureUs
    {
        get => _exposureUs;
        // Any change is sent straight to the selected camera. This includes a change made by
        // RefreshCurrentCameraParameters, so a value read from the camera is written back to it.
        set { if (SetProperty(ref _exposureUs, value)) ApplyExposure(); }
    }

    /// <summary>
    /// 获取或设置Gain。
    /// </summary>
    /// <returns>返回Gain。</returns>
    public double Gain
    {
        get => _gain;
        set { if (SetProperty(ref _gain, value)) ApplyGain(); }
    }

    /// <summary>
    /// 获取或设置FrameRate。
    /// </summary>
    /// <returns>返回FrameRate。</returns>
    public double FrameRate
    {
        get => _frameRate;
        // The setter is private and does not call the camera. Frame rate reaches the camera only
        // through its parameter item, which sets this property after the camera accepts the value.
        private set => SetProperty(ref _frameRate, value);
    }

    /// <summary>
    /// 获取或设置TriggerMode。
    /// </summary>
    /// <returns>返回TriggerMode。</returns>
    public string TriggerMode
    {
        get => _triggerMode;
        private set => SetProperty(ref _triggerMode, value);
    }

    /// <summary>
    /// 获取或设置FrameNumber。
    /// </summary>
    /// <returns>返回FrameNumber。</returns>
    public long FrameNumber
    {
        get => _frameNumber;
        private set => SetProperty(ref _frameNumber, value);
    }

    /// <summary>
    /// 获取或设置StatusText。
    /// </summary>
    /// <returns>返回StatusText。</returns>
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// 执行SearchCommand相关操作。
    /// </summary>
    /// <returns>返回RelayCommand。</returns>
    public RelayCommand SearchCommand { get; }

    /// <summary>
    /// 执行ConnectCommand相关操作。
    /// </summary>
    /// <returns>返回RelayCommand。</returns>
    public RelayCommand ConnectCommand { get; }

    /// <summary>
    /// 执行DisconnectCommand相关操作。
    /// </summary>
    /// <returns>返回RelayCommand。</returns>
    public RelayCommand DisconnectCommand { get; }

    /// <summary>
    /// 执行CaptureCommand相关操作。
    /// </summary>
    /// <returns>返回RelayCommand。</returns>
    public RelayCommand CaptureCommand { get; }

    /// <summary>
    /// 执行StartLiveCommand相关操作。
    /// </summary>
    /// <returns>返回RelayCommand。</returns>
    public RelayCommand StartLiveCommand { get; }

    /// <summary>
    /// 执行StopLiveCommand相关操作。
    /// </summary>
    /// <returns>返回RelayCommand。</returns>
    public RelayCommand StopLiveCommand { get; }

    /// <summary>
    /// 执行SaveProfileCommand相关操作。
    /// </summary>
    /// <returns>返回RelayCommand。</returns>
    public RelayCommand SaveProfileCommand { get; }

    /// <summary>
    /// 执行ReloadProfileCommand相关操作。
    /// </summary>
    /// <returns>返回RelayCommand。</returns>
    public RelayCommand ReloadProfileCommand { get; }

    /// <summary>
    /// 执行BrowseImageSourceCommand相关操作。
    /// </summary>
    /// <returns>返回RelayCommand。</returns>
    public RelayCommand BrowseImageSourceCommand { get; }

    /// <summary>
    /// 执行RefreshCalibrationsCommand相关操作。
    /// </summary>
    /// <returns>返回命令对象。</returns>
    public RelayCommand RefreshCalibrationsCommand { get; }

    /// <summary>
    /// 执行ClearCalibrationCommand相关操作。
    /// </summary>
    /// <returns>返回命令对象。</returns>
    public RelayCommand ClearCalibrationCommand { get; }

    private string GetText(string key, string defaultValue)
    {
        // Falls back to the built-in text when there is no localization service or it returns
        // null.
        return _localizationService?.GetText(key, defaultValue) ?? defaultValue;
    }

    private string FormatText(string key, string defaultFormat, params object[] args)
    {
        // The localized text is used as a composite format string, so its placeholders must match
        // the arguments passed in.
        return string.Format(CultureInfo.CurrentCulture, GetText(key, defaultFormat), args);
    }

    private void SearchCameras()
    {
        StatusText = GetText("Camera.StatusSearching", "搜索相机中...");
        // Runs a synchronous device search. The list is then rebuilt from GetCameras, not from the
        // returned devices.
        var devices = _cameraManager.SearchCameras();
        _logger.Info($"发现 {devices.Count} 个相机");
        StatusText = FormatText("Camera.StatusSearchResultFormat", "发现 {0} 个相机", devices.Count);
        RefreshCameraList();
    }

    private void RefreshCameraList()
    {
        // The selected camera object is remembered before the list is rebuilt, so its new wrapper
        // item can be found by reference afterwards.
        var selectedCamera = SelectedCamera?.Camera;
        Cameras.Clear();
        foreach (var camera in _cameraManager.GetCameras())
        {
            Cameras.Add(new CameraItemViewModel(camera));
        }

        // The new item of the selected camera replaces the old one, which is no longer in the list.
        var kept = Cameras.FirstOrDefault(c => ReferenceEquals(c.Camera, selectedCamera));
        if (kept != null) SelectedCamera = kept;

        // Falls back to the first camera when nothing is selected. With an empty list, the
        // selection is left as it is.
        if (Cameras.Count > 0 && SelectedCamera == null)
            SelectedCamera = Cameras[0];
    }

    private void OnSelectedCameraChanged()
    {
        // The saved profile is applied to the camera before its parameters are read, so the UI
        // shows the profile's values. With no camera, the parameter list is only cleared.
        if (_selectedCamera?.Camera != null)
        {
            _profileService.ApplyProfile(_selectedCamera.Camera);
            RefreshCurrentCameraParameters();
        }
        else
        {
            ParameterItems.Clear();
        }

        RefreshSimulatorImageSource();
        RefreshCalibrationSettings();
        RaiseCommandsCanExecuteChanged();
    }

    private void SaveSelectedProfile()
    {
        if (SelectedCamera?.Camera == null)
        {
            return;
        }

        try
        {
            // Stores the camera's current settings under its display name, together with the
            // calibration chosen by GetDefaultCalibrationIdForSave.
            _profileService.SaveProfile(SelectedCamera.Camera, SelectedCamera.DisplayName, GetDefaultCalibrationIdForSave());
            StatusText = FormatText("Camera.StatusProfileSavedRestartFormat", "已保存相机参数，重启后生效：{0}", SelectedCamera.DisplayName);
        }
        catch (Exception ex)
        {
            _logger.Error($"保存相机参数失败 cameraId={SelectedCamera.Camera.Id}: {ex.Message}", ex);
            StatusText = FormatText("Camera.StatusProfileSaveFailedFormat", "保存相机参数失败：{0}", ex.Message);
        }
    }

    private void ReloadSelectedProfile()
    {
        if (SelectedCamera?.Camera == null)
        {
            return;
        }

        try
        {
            // ApplyProfile returning false means no saved profile was found. The status says so,
            // and the current values are left unchanged.
            if (!_profileService.ApplyProfile(SelectedCamera.Camera))
            {
                StatusText = FormatText("Camera.StatusProfileNotFoundFormat", "未找到已保存参数：{0}", SelectedCamera.DisplayName);
                return;
            }

            // After the profile is reapplied, every view built from the camera is reloaded, in the
            // same order as in OnSelectedCameraChanged.
            RefreshCurrentCameraParameters();
            RefreshSimulatorImageSource();
            RefreshCalibrationSettings();
            StatusText = FormatText("Camera.StatusActiveProfileLoadedFormat", "已恢复本次启动的相机参数：{0}", SelectedCamera.DisplayName);
        }
        catch (Exception ex)
        {
            _logger.Error($"重载相机参数失败 cameraId={SelectedCamera.Camera.Id}: {ex.Message}", ex);
            StatusText = FormatText("Camera.StatusProfileLoadFailedFormat", "重载相机参数失败：{0}", ex.Message);
        }
    }

    private void RefreshCurrentCameraParameters()
    {
        if (_selectedCamera?.Camera == null)
        {
            return;
        }

        var parameters = _selectedCamera.Camera.GetParams();
        ExposureUs = parameters.ExposureUs;
        Gain = parameters.Gain;
        FrameRate = parameters.FrameRate;
        // The trigger mode is shown as text using the enum's name.
        TriggerMode = parameters.TriggerMode.ToString();
        RebuildParameterItems(_selectedCamera.Camera, parameters);
    }

    private async Task ConnectSelectedAsync()
    {
        if (SelectedCamera == null) return;
        StatusText = FormatText("Camera.StatusConnectingFormat", "连接 {0}...", SelectedCamera.DisplayName);
        // The status depends on whether the connect succeeded and whether the camera is simulated,
        // which gives three possible messages.
        var ok = await SelectedCamera.Camera.ConnectAsync();
        SelectedCamera.RefreshStatus();
        // Parameters are read again after connecting because the camera now reports its connected
        // values.
        RefreshCurrentCameraParameters();
        StatusText = ok
            ? SelectedCamera.IsSimulated
                ? FormatText("Camera.StatusConnectedSimulatedFormat", "{0} 已连接（仿真）", SelectedCamera.DisplayName)
                : FormatText("Camera.StatusConnectedFormat", "{0} 已连接", SelectedCamera.DisplayName)
            : GetText("Camera.StatusConnectFailed", "连接失败");
        RaiseCommandsCanExecuteChanged();
    }

    private async Task DisconnectSelectedAsync()
    {
        if (SelectedCamera == null) return;
        // Live capture is stopped before disconnecting, so the frame handler is detached while the
        // camera can still stop streaming.
        await StopLiveInternal();
        await SelectedCamera.Camera.DisconnectAsync();
        SelectedCamera.RefreshStatus();
        RefreshCurrentCameraParameters();
        StatusText = FormatText("Camera.StatusDisconnectedFormat", "{0} 已断开", SelectedCamera.DisplayName);
        RaiseCommandsCanExecuteChanged();
    }

    private async Task CaptureAsync()
    {
        if (SelectedCamera == null) return;
        var img = await SelectedCamera.Camera.CaptureAsync();
        // When the capture returns no image, the preview and the status stay unchanged.
        if (img != null)
        {
            UpdatePreviewImage(img);
            StatusText = FormatText("Camera.StatusCapturedFormat", "采集完成 帧号#{0}", img.FrameNumber);
        }
    }

    private async Task StartLiveAsync()
    {
        if (SelectedCamera == null) return;
        var camera = SelectedCamera.Camera;
        // The handler is attached before the start call, so frames raised during startup still
        // reach OnImageCaptured.
        camera.ImageCaptured += OnImageCaptured;
        try
        {
            await camera.StartContinuousAsync();
        }
        catch
        {
            // A failed start detaches the handler again, so a retry does not subscribe twice.
            camera.ImageCaptured -= OnImageCaptured;
            throw;
        }

        // The camera is kept so that stop reaches it even after another camera is selected.
        _liveCamera = camera;
        IsLiveCapturing = true;
        StatusText = GetText("Camera.StatusLiveCapturing", "连续采集中...");
        RaiseCommandsCanExecuteChanged();
    }

    private async Task StopLiveAsync()
    {
        await StopLiveInternal();
        RaiseCommandsCanExecuteChanged();
    }

    private async Task StopLiveInternal()
    {
        // Does nothing unless live capture was started. The handler is detached from the camera
        // live capture was started on, which need no longer be SelectedCamera.
        if (!_isLiveCapturing || _liveCamera == null) return;
        // The handler is detached before the stop call, so frames raised while stopping no longer
        // reach the view model.
        _liveCamera.ImageCaptured -= OnImageCaptured;
        await _liveCamera.StopContinuousAsync();
        IsLiveCapturing = false;
        StatusText = GetText("Camera.StatusLiveStopped", "已停止连续采集");
    }

    private void OnImageCaptured(CapturedImage img)
    {
        // On the UI thread, the frame is drawn at once. From any other thread, frames are merged
        // so that only the newest one is drawn.
        if (_dispatcher.CheckAccess())
        {
            UpdatePreviewImage(img);
            return;
        }

        // Only the first frame after an idle period posts a dispatcher call. For example, if
        // frames 1, 2 and 3 arrive before it runs, frame 1 posts, frames 2 and 3 overwrite the
        // pending slot, and only frame 3 is drawn.
        var shouldPost = false;
        lock (_previewGate)
        {
            _pendingPreviewImage = img;
            if (!_previewDispatchQueued)
            {
                _previewDispatchQueued = true;
                shouldPost = true;
            }
        }

        if (shouldPost)
        {
            // Render priority makes the preview update together with the UI's other rendering
            // work.
            _ = _dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(ProcessPendingPreviewImage));
        }
    }

    private void UpdatePreviewImage(CapturedImage img)
    {
        FrameNumber = img.FrameNumber;
        var preview = ConvertToBitmapSource(img);
        // ConvertToBitmapSource usually returns the same bitmap with its pixels updated in place.
        // The property is reassigned only when a new bitmap was created.
        if (!ReferenceEquals(PreviewImage, preview))
        {
            PreviewImage = preview;
        }
    }

    private void ProcessPendingPreviewImage()
    {
        CapturedImage? pendingImage;
        lock (_previewGate)
        {
            // The frame is taken and the queued flag is cleared in one locked step. A frame that
            // arrives after this posts its own call.
            pendingImage = _pendingPreviewImage;
            _pendingPreviewImage = null;
            _previewDispatchQueued = false;
        }

        if (pendingImage != null)
        {
            UpdatePreviewImage(pendingImage);
        }

        var shouldRepost = false;
        lock (_previewGate)
        {
            // After drawing, a call is posted again if a frame is still pending and none is
            // queued, so a pending frame is not left without a scheduled run.
            if (_pendingPreviewImage != null && !_previewDispatchQueued)
            {
                _previewDispatchQueued = true;
                shouldRepost = true;
            }
        }

        if (shouldRepost)
        {
            _ = _dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(ProcessPendingPreviewImage));
        }
    }

    private void ApplyExposure()
    {
        // Does nothing when no camera is selected.
        SelectedCamera?.Camera?.SetExposure(_exposureUs);
    }

    private void ApplyGain()
    {
        SelectedCamera?.Camera?.SetGain(_gain);
    }

    private void RefreshSimulatorImageSource()
    {
        // The try/finally makes sure the guard flag is cleared even if reading the simulator
        // throws. A left-over flag would silently block later image-source changes.
        _isRefreshingSimulatorImageSource = true;
        try
        {
            if (_selectedCamera?.Camera is not SimulatorCamera simulatorCamera)
            {
                // For a camera that is not a simulator, the view returns to the first option with
                // an empty path. Because of the guard, nothing is sent to any camera.
                IsSimulatorCameraSelected = false;
                SelectedImageSourceOption = ImageSourceOptions.FirstOrDefault();
                SimulatorImageSourcePath = string.Empty;
                RefreshSimulatorFolderSourceState();
                return;
            }

            IsSimulatorCameraSelected = true;
            // The option matching the simulator's current kind is selected, with the first option
            // as a fallback. The cache strategy works the same way.
            SelectedImageSourceOption = ImageSourceOptions
                                            .FirstOrDefault(option => option.Kind == simulatorCamera.ImageSourceKind)
                                        ?? ImageSourceOptions.FirstOrDefault();
            SelectedFolderCacheStrategyOption = FolderCacheStrategyOptions
                                                    .FirstOrDefault(option => option.Strategy == simulatorCamera.FolderCacheStrategy)
                                               ?? FolderCacheStrategyOptions.FirstOrDefault();
            // The window size passes through the setter's clamp, so a camera value of 0 is shown
            // as 1.
            FolderCacheWindowSize = simulatorCamera.FolderCacheWindowSize;
            SimulatorImageSourcePath = simulatorCamera.ImageSourcePath ?? string.Empty;
            RefreshSimulatorFolderSourceState();
        }
        finally
        {
            _isRefreshingSimulatorImageSource = false;
        }

        // Runs after the flag is cleared, so the browse button reflects the final selection.
        BrowseImageSourceCommand.RaiseCanExecuteChanged();
    }

    private void RefreshSimulatorFolderSourceState()
    {
        // True only for a simulator camera whose selected source is Folder. This gates
        // ApplySimulatorFolderCache.
        IsSimulatorFolderSourceSelected =
            IsSimulatorCameraSelected && SelectedImageSourceOption?.Kind == SimulatorImageSourceKind.Folder;
    }

    private void RefreshCalibrationSettings()
    {
        // The list and selection are cleared first. Every early return and every failure therefore
        // starts from an empty list.
        CalibrationItems.Clear();
        HasCalibrationItems = false;
        SelectedCalibration = null;

        if (SelectedCamera?.Camera == null)
        {
            CalibrationStatusText = GetText("Camera.CalibrationStatusSelectCamera", "选择相机后显示标定记录");
            RaiseCalibrationCommandsCanExecuteChanged();
            return;
        }

        if (_calibrationStore == null)
        {
            CalibrationStatusText = GetText("Camera.CalibrationStoreUnavailable", "标定存储不可用");
            RaiseCalibrationCommandsCanExecuteChanged();
            return;
        }

        try
        {
            var camera = SelectedCamera.Camera;
            var profile = _profileService.GetProfile(camera.Id);
            var savedCalibrationId = profile?.DefaultCalibrationId;
            // Keeps the records for this camera, removes duplicate Ids by keeping the first one,
            // and sorts by name (ignoring case) and then by Id.
            var calibrations = _calibrationStore.ListCalibrations()
                .Where(info => IsCalibrationForCamera(info, camera))
                .GroupBy(info => info.Id)
                .Select(group => group.First())
                .OrderBy(info => info.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(info => info.Id)
                .ToList();

            // A saved default that the filter dropped, for example one keyed to another camera, is
            // fetched by Id and added at the end so it can still be selected. If the store does
            // not return it, it is not shown.
            if (savedCalibrationId.HasValue &&
                calibrations.All(info => info.Id != savedCalibrationId.Value))
            {
                var savedCalibration = _calibrationStore.GetCalibration(savedCalibrationId.Value);
                if (savedCalibration != null)
                {
                    calibrations.Add(savedCalibration);
                }
            }

            foreach (var calibration in calibrations)
            {
                CalibrationItems.Add(new CameraCalibrationItemViewModel(calibration));
            }

            HasCalibrationItems = CalibrationItems.Count > 0;
            if (savedCalibrationId.HasValue)
            {
                // The saved default is selected when it is in the list. Otherwise the selection
                // stays null.
                SelectedCalibration = CalibrationItems.FirstOrDefault(item => item.Id == savedCalibrationId.Value);
            }
            else
            {
                SelectedCalibration = null;
            }

            CalibrationStatusText = HasCalibrationItems
                ? FormatText("Camera.CalibrationStatusLoadedFormat", "已加载 {0} 条标定记录", CalibrationItems.Count)
                : GetText("Camera.CalibrationStatusEmpty", "当前相机没有标定记录");
        }
        catch (Exception ex)
        {
            // Failures are logged only as a warning and shown in the status. Items added before
            // the exception stay in the list.
            _logger.Warn($"加载相机标定记录失败 cameraId={SelectedCamera.Camera.Id}: {ex.Message}");
            CalibrationStatusText = FormatText("Camera.CalibrationStatusLoadFailedFormat", "加载标定记录失败：{0}", ex.Message);
        }
        finally
        {
            RaiseCalibrationCommandsCanExecuteChanged();
        }
    }

    private void ClearSelectedCalibration()
    {
        // Only the in-memory selection changes. The profile keeps its default until the next
        // SaveSelectedProfile, which then saves null if a store exists.
        SelectedCalibration = null;
        CalibrationStatusText = GetText("Camera.CalibrationSelectionCleared", "已清除默认标定选择");
    }

    private Guid? GetDefaultCalibrationIdForSave()
    {
        // The selected calibration wins. With no store, the list is always empty, so the id
        // already in the profile is kept. With a store and nothing selected, null is returned and
        // the saved default is cleared.
        if (SelectedCalibration != null)
        {
            return SelectedCalibration.Id;
        }

        if (_calibrationStore == null && SelectedCamera?.Camera != null)
        {
            return _profileService.GetProfile(SelectedCamera.Camera.Id)?.DefaultCalibrationId;
        }

        return null;
    }

    private static bool IsCalibrationForCamera(VisionCalibrationInfo info, ICamera camera)
    {
        // A blank or whitespace key matches every camera. Otherwise the trimmed key is compared,
        // ignoring case, with the camera Id or the serial number. For example, " CAM01 " matches
        // Id "cam01".
        var cameraKey = info.CameraKey?.Trim();
        if (string.IsNullOrWhiteSpace(cameraKey))
        {
            return true;
        }

        return string.Equals(cameraKey, camera.Id, StringComparison.OrdinalIgnoreCase)
               || string.Equals(cameraKey, camera.SerialNo, StringComparison.OrdinalIgnoreCase);
    }

    private void BrowseSimulatorImageSource()
    {
        // The command's enable condition is checked again, because this method also needs a
        // selected option.
        if (!IsSimulatorImageSourcePathEnabled || SelectedImageSourceOption == null)
        {
            return;
        }

        var selectedPath = SelectedImageSourceOption.Kind == SimulatorImageSourceKind.Folder
            ? SelectImageFolder()
            : SelectImageFile();
        // A cancelled dialog or a blank result leaves the current path unchanged.
        if (!string.IsNullOrWhiteSpace(selectedPath))
        {
            SimulatorImageSourcePath = selectedPath;
        }
    }

    private string? SelectImageFile()
    {
        // A blank current path is passed as null, so the dialog opens at its default location.
        var initialPath = string.IsNullOrWhiteSpace(SimulatorImageSourcePath)
            ? null
            : SimulatorImageSourcePath;
        if (_fileDialogService != null)
        {
            var selectedFiles = _fileDialogService.ShowOpenFileDialog(
                GetText("Camera.ImageSourceSelectFileTitle", "选择图像文件"),
                GetText("Camera.ImageDialogFilter", DefaultImageDialogFilter),
                initialPath);
            // Only the first chosen file is used. A null or empty result counts as cancelled.
            return selectedFiles is { Length: > 0 } ? selectedFiles[0] : null;
        }

        // Used when no file-dialog service was injected.
        var dialog = new OpenFileDialog
        {
            Title = GetText("Camera.ImageSourceSelectFileTitle", "选择图像文件"),
            Filter = GetText("Camera.ImageDialogFilter", DefaultImageDialogFilter),
            CheckFileExists = true
        };
        ApplyInitialDialogPath(dialog, initialPath);
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    private string? SelectImageFolder()
    {
        var initialPath = string.IsNullOrWhiteSpace(SimulatorImageSourcePath)
            ? null
            : SimulatorImageSourcePath;
        if (_fileDialogService != null)
        {
            return _fileDialogService.ShowFolderBrowser(
                GetText("Camera.ImageSourceSelectFolderTitle", "选择图像文件夹"),
                initialPath);
        }

        // A folder is picked with a file dialog. File existence is not checked, and a placeholder
        // file name lets the user confirm while inside the wanted folder.
        var dialog = new OpenFileDialog
        {
            Title = GetText("Camera.ImageSourceSelectFolderTitle", "选择图像文件夹"),
            CheckFileExists = false,
            CheckPathExists = true,
            FileName = GetText("Camera.ImageSourceFolderPlaceholder", "选择文件夹"),
            Filter = GetText("Camera.ImageSourceFolderFilter", "文件夹|*.no_files")
        };
        ApplyInitialDialogPath(dialog, initialPath);
        // The folder is taken from the returned name. For example, confirming the placeholder
        // inside folder X returns X.
        return dialog.ShowDialog() == true ? Path.GetDirectoryName(dialog.FileName) : null;
    }

    private void ApplySimulatorImageSource()
    {
        // Nothing is done while a refresh is loading, when the camera is not a simulator, or when
        // no option is selected.
        if (_isRefreshingSimulatorImageSource ||
            _selectedCamera?.Camera is not SimulatorCamera simulatorCamera ||
            SelectedImageSourceOption == null)
        {
            return;
        }

        var kind = SelectedImageSourceOption.Kind;
        var imageSourcePath = string.IsNullOrWhiteSpace(SimulatorImageSourcePath)
            ? null
            : SimulatorImageSourcePath;
        // File and folder sources need a path. Until one is given, the simulator keeps its current
        // source.
        if (kind != SimulatorImageSourceKind.DynamicTestPattern && imageSourcePath == null)
        {
            return;
        }

        // Uses the selected cache strategy, or the simulator's current strategy if none is
        // selected.
        var strategy = SelectedFolderCacheStrategyOption?.Strategy ?? simulatorCamera.FolderCacheStrategy;
        var configured = simulatorCamera.ConfigureImageSource(
            kind,
            imageSourcePath,
            strategy,
            FolderCacheWindowSize);
        // The status shows whether the simulator accepted the new source.
        StatusText = configured
            ? FormatText("Camera.StatusImageSourceChangedFormat", "图像源已切换：{0}", SelectedImageSourceOption.DisplayName)
            : GetText("Camera.StatusImageSourceInvalid", "图像源无效");
    }

    private void ApplySimulatorFolderCache()
    {
        // Cache settings are sent on their own only while the folder source is active. They also
        // travel with every ApplySimulatorImageSource call.
        if (_isRefreshingSimulatorImageSource ||
            _selectedCamera?.Camera is not SimulatorCamera simulatorCamera ||
            !IsSimulatorFolderSourceSelected ||
            SelectedFolderCacheStrategyOption == null)
        {
            return;
        }

        var configured = simulatorCamera.ConfigureFolderCache(
            SelectedFolderCacheStrategyOption.Strategy,
            FolderCacheWindowSize);
        StatusText = configured
            ? FormatText("Camera.StatusFolderCacheChangedFormat", "文件夹缓存策略已切换：{0}", SelectedFolderCacheStrategyOption.DisplayName)
            : GetText("Camera.StatusImageSourceInvalid", "图像源无效");
    }

    private static void ApplyInitialDialogPath(FileDialog dialog, string? initialPath)
    {
        // A path that is neither an existing file nor an existing directory leaves the dialog's
        // defaults unchanged.
        if (string.IsNullOrWhiteSpace(initialPath))
        {
            return;
        }

        // For an existing file, the dialog opens in the file's folder with the file name filled
        // in. For a directory, it only opens in that directory.
        if (File.Exists(initialPath))
        {
            dialog.InitialDirectory = Path.GetDirectoryName(initialPath);
            dialog.FileName = Path.GetFileName(initialPath);
        }
        else if (Directory.Exists(initialPath))
        {
            dialog.InitialDirectory = initialPath;
        }
    }

    private void RebuildParameterItems(ICamera camera, CameraParams parameters)
    {
        // The ROI working copy is seeded from the camera here. The first ROI edit then sends the
        // other three values unchanged.
        ParameterItems.Clear();
        _roiOffsetX = parameters.OffsetX;
        _roiOffsetY = parameters.OffsetY;
        _roiWidth = parameters.Width;
        _roiHeight = parameters.Height;

        // Each item's apply action captures the camera passed in, not SelectedCamera. Edits
        // therefore go to the camera the list was built for.
        AddParameter(
            GetText("Camera.Exposure", "曝光"),
            "us",
            parameters.ExposureUs,
            parameters.ExposureMinUs,
            parameters.ExposureMaxUs,
            parameters.ExposureIncrementUs,
            parameters.ExposureDecimalPlaces,
            value =>
            {
                camera.SetExposure(value);
                // Assigning ExposureUs also runs ApplyExposure on the selected camera when the
                // value changed.
                ExposureUs = value;
            });
        AddParameter(
            GetText("Camera.Gain", "增益"),
            string.Empty,
            parameters.Gain,
            parameters.GainMin,
            parameters.GainMax,
            parameters.GainIncrement,
            parameters.GainDecimalPlaces,
            value =>
            {
                camera.SetGain(value);
                Gain = value;
            });
        AddParameter(
            GetText("Camera.FrameRateValue", "帧率"),
            "fps",
            parameters.FrameRate,
            parameters.FrameRateMin,
            parameters.FrameRateMax,
            parameters.FrameRateIncrement,
            parameters.FrameRateDecimalPlaces,
            value =>
            {
                // FrameRate is updated only when the camera accepts the rate. A rejected value
                // leaves the display at the old rate.
                if (camera.SetFrameRate(value))
                {
                    FrameRate = value;
                }
            });

        if (parameters.SupportsRoi)
        {
            // If the camera reports no positive maximum, the current size is used as the limit.
            // For example, WidthMax 0 and Width 1280 give an X offset range of 0 to 1279 and
            // widths up to 1280.
            var maxWidth = parameters.WidthMax > 0 ? parameters.WidthMax : parameters.Width;
            var maxHeight = parameters.HeightMax > 0 ? parameters.HeightMax : parameters.Height;
            // Any increment below 1, including 0, becomes 1.
            var increment = Math.Max(1, parameters.RoiIncrement);
            AddParameter(GetText("Camera.RoiOffsetX", "ROI X"), "px", parameters.OffsetX, 0, Math.Max(0, maxWidth - 1), increment, 0, value =>
            {
                // The cast truncates, so 12.7 becomes offset 12.
                _roiOffsetX = (int)value;
                ApplyRoi(camera);
            });
            AddParameter(GetText("Camera.RoiOffsetY", "ROI Y"), "px", parameters.OffsetY, 0, Math.Max(0, maxHeight - 1), increment, 0, value =>
            {
                _roiOffsetY = (int)value;
                ApplyRoi(camera);
            });
            AddParameter(GetText("Camera.RoiWidth", "ROI 宽"), "px", parameters.Width, Math.Max(1, parameters.WidthMin), Math.Max(1, maxWidth), increment, 0, value =>
            {
                _roiWidth = (int)value;
                ApplyRoi(camera);
            });
            AddParameter(GetText("Camera.RoiHeight", "ROI 高"), "px", parameters.Height, Math.Max(1, parameters.HeightMin), Math.Max(1, maxHeight), increment, 0, value =>
            {
                _roiHeight = (int)value;
                ApplyRoi(camera);
            });
        }
    }

    private void AddParameter(
        string label,
        string unit,
        double value,
        double minimum,
        double maximum,
        double step,
        int decimalPlaces,
        Action<double> apply)
    {
        ParameterItems.Add(new CameraParameterItemViewModel(label, unit, value, minimum, maximum, step, decimalPlaces, apply));
    }

    private void ApplyRoi(ICamera camera)
    {
        // A rectangle with zero or negative width or height is never sent.
        if (_roiWidth <= 0 || _roiHeight <= 0)
        {
            return;
        }

        if (camera.SetImageRoi(new CameraRoi(_roiOffsetX, _roiOffsetY, _roiWidth, _roiHeight)))
        {
            // After an accepted ROI, the displayed frame rate is set to whatever the camera now
            // reports.
            FrameRate = camera.GetParams().FrameRate;
        }
    }

    private void RaiseCommandsCanExecuteChanged()
    {
        ConnectCommand.RaiseCanExecuteChanged();
        DisconnectCommand.RaiseCanExecuteChanged();
        CaptureCommand.RaiseCanExecuteChanged();
        StartLiveCommand.RaiseCanExecuteChanged();
        StopLiveCommand.RaiseCanExecuteChanged();
        SaveProfileCommand.RaiseCanExecuteChanged();
        ReloadProfileCommand.RaiseCanExecuteChanged();
        BrowseImageSourceCommand.RaiseCanExecuteChanged();
        // Also refreshes the calibration commands, so one call covers every command that depends
        // on the selection.
        RaiseCalibrationCommandsCanExecuteChanged();
    }

    private void RaiseCalibrationCommandsCanExecuteChanged()
    {
        RefreshCalibrationsCommand.RaiseCanExecuteChanged();
        ClearCalibrationCommand.RaiseCanExecuteChanged();
    }

    private BitmapSource ConvertToBitmapSource(CapturedImage img)
    {
        var pixelFormat = ResolvePixelFormat(img);
        var stride = GetPreviewStride(img);

        // The bitmap is rebuilt at 96 DPI only when width, height or pixel format differ from the
        // previous frame.
        if (_previewBitmap == null ||
            _previewBitmap.PixelWidth != img.Width ||
            _previewBitmap.PixelHeight != img.Height ||
            _previewBitmap.Format != pixelFormat)
        {
            _previewBitmap = new WriteableBitmap(
                img.Width,
                img.Height,
                96,
                96,
                pixelFormat,
                null);
        }

        // Copies the whole frame into the bitmap in place. The data must hold at least height ×
        // stride bytes in the resolved format.
        _previewBitmap.WritePixels(
            new System.Windows.Int32Rect(0, 0, img.Width, img.Height),
            img.Data,
            stride,
            0);
        // Returns the same instance for every same-sized frame. UpdatePreviewImage relies on this
        // in its reference check.
        return _previewBitmap;
    }

    private static PixelFormat ResolvePixelFormat(CapturedImage img)
    {
        // Only single-channel 8-bit frames are shown as gray. Every other layout is read as 24-bit
        // BGR.
        if (img.Channels == 1 && img.BitsPerPixel == 8)
        {
            return PixelFormats.Gray8;
        }

        return PixelFormats.Bgr24;
    }

    private static int GetPreviewStride(CapturedImage img)
    {
        if (img.Channels == 1 && img.BitsPerPixel == 8)
        {
            // The stride is one byte per pixel for gray and three for BGR. For example, a 640-wide
            // BGR frame has stride 1920. The minimum of 1 covers a width of 0.
            return Math.Max(1, img.Width);
        }

        return Math.Max(1, img.Width * 3);
    }

    /// <summary>
    /// 执行Dispose相关操作。
    /// </summary>
    public void Dispose()
    {
        // Synchronous: it detaches the live handler and clears the flag directly, without calling
        // StopContinuousAsync and without raising a property change.
        if (_isLiveCapturing && _liveCamera != null)
        {
            _liveCamera.ImageCaptured -= OnImageCaptured;
            _isLiveCapturing = false;
        }
    }
}
